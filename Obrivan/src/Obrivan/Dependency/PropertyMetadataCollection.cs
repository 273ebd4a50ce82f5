using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Dependency
{
    /// <summary>
    ///     Регистратор метаданных
    /// </summary>
    public class PropertyMetadataCollection : IEnumerable<PropertyMetadataRegistrationInfo>
    {
        /// <summary>
        ///     Регистрация в свойстве
        /// </summary>
        /// <param name="property"></param>
        public void RegisterTo(DepProperty property)
        {
            // Entries without their own target type are applied to the property's owner type.
            property = property.AssertParameterNotNull("property");

            var ownerTypeId = TypeId.GetTypeIdInfo(property.OwnerType);

            // Entries are applied in insertion order, so for a single-valued metadata type the
            // last entry added wins.
            internalList.ForEach(i => property.GetMetadataForType(i.ForType ?? ownerTypeId).SetMetadata(i.MetadataType, i.Value));
        }

        /// <summary>
        ///     Добавление записи о регистрации
        /// </summary>
        /// <param name="info"></param>
        public void Add(PropertyMetadataRegistrationInfo info)
        {
            internalList.Add(info);
        }

        /// <summary>
        ///     Добавление записи о регистрации
        /// </summary>
        /// <param name="childCollection"></param>
        public void Add(PropertyMetadataCollection childCollection)
        {
            // Entries of the child are copied as they are now; later additions to the child are
            // not seen.
            childCollection.ForEach(this.Add);
        }

        /// <summary>
        ///     Регистрирует метаданные регистратора в свойстве
        /// </summary>
        /// <param name="forType"></param>
        /// <param name="metadata"></param>
        /// <typeparam name="T"> Тип метаданного атрибута </typeparam>
        public void Add<T>(TypeIdInfo forType, T metadata)
        {
            this.Add(new PropertyMetadataRegistrationInfo(forType, TypeId<T>.Info, metadata));
        }

        /// <summary>
        ///     Регистрирует метаданные регистратора в свойстве
        /// </summary>
        /// <param name="metadata"></param>
        /// <typeparam name="T"> Тип метаданного атрибута </typeparam>
        public virtual void Add<T>(T metadata)
        {
            // A null target type means the owner type of the property the collection is later
            // registered to.
            this.Add(new PropertyMetadataRegistrationInfo(null, TypeId<T>.Info, metadata));
        }

        /// <summary>
        ///     Возвращает список метаданных вида T
        /// </summary>
        public IEnumerable<PropertyMetadataRegistrationInfo> GetMetadataByType<T>()
        {
            // Matches the metadata type exactly, so entries of derived metadata types are not
            // returned.
            return internalList.Where(i => i.MetadataType == TypeId<T>.Info);
        }

        public IEnumerator<PropertyMetadataRegistrationInfo> GetEnumerator()
        {
            return internalList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return internalList.GetEnumerator();
        }

        private readonly List<PropertyMetadataRegistrationInfo> internalList = new List<PropertyMetadataRegistrationInfo>();
    }

    /// <summary>
    ///     Регистратор метаданных для классов того же типа
    /// </summary>
    public class PropertyMetadataCollection<TForClass> : PropertyMetadataCollection
    {
        /// <summary>
        ///     Регистрирует метаданные регистратора для заданного класса
        /// </summary>
        public override void Add<T>(T metadata)
        {
            this.Add(TypeId<TForClass>.Info, metadata);
        }
    }
}
