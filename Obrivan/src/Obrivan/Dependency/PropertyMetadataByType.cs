using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.Dependency
{
    /// <summary>
    /// View of a property's metadata fixed to one class, forwarding every call with that class's
    /// type id.
    /// </summary>
    internal class PropertyMetadataByType<TClass> : IPropertyMetadataByType
    {
        private static readonly TypeIdInfo tClassInfo;

        /// <summary>
        ///     Конструктор
        /// </summary>
        static PropertyMetadataByType()
        {
            // The type id is resolved once per closed generic type rather than on every call.
            tClassInfo = TypeId<TClass>.Info;
        }

        /// <summary>
        ///     Конструктор
        /// </summary>
        public PropertyMetadataByType(PropertyMetadata parentMetadata)
        {
            this.parentMetadata = parentMetadata;
        }

        /// <summary>
        ///     Поиск метаданных всех типов данного атрибута
        /// </summary>
        /// <param name="attributeId"> Идентификатор типа аттрибута </param>
        /// <param name="inherit">
        ///     <c>False</c> - искать только для заданного класса, <c>True</c> - поискать и в базовых
        /// </param>
        /// <returns> Список метаданных </returns>
        public IEnumerable<object> GetMetadata(TypeIdInfo attributeId, bool inherit = true)
        {
            // With inherit set to true the lookup also covers base classes of TClass, as the
            // parameter description states.
            return parentMetadata.GetMetadata(attributeId, tClassInfo, inherit);
        }

        /// <summary>
        ///     Поиск метаданных определенного класса и метаданных
        /// </summary>
        /// <typeparam name="TMetadata"> Тип искомых метаданных </typeparam>
        /// <param name="inherit">
        ///     <c>False</c> - искать только для заданного класса, <c>True</c> - поискать и в базовых
        /// </param>
        /// <returns> Найденные метаданные </returns>
        public IEnumerable<TMetadata> GetMetadata<TMetadata>(bool inherit = true)
        {
            // Cast throws if a stored item is not of TMetadata, so values stored under a type id
            // must match that type.
            return parentMetadata.GetMetadata(TypeId<TMetadata>.Info, tClassInfo, inherit).Cast<TMetadata>();
        }

        /// <summary>
        ///     Читает значение метаданных для данного класса
        /// </summary>
        /// <param name="selector"> Выбор метаданных </param>
        /// <param name="defaultValue"> Значение по умолчанию, если ничего не найдено </param>
        public TResult GetMetadataValue<TMetadata, TResult>(Func<TMetadata, TResult> selector, TResult defaultValue = default(TResult), bool inherit = true)
        {
            // The default value is returned only when nothing is found for this class, or for its
            // bases when inherit is set.
            return parentMetadata.GetMetadataValue(selector, tClassInfo, defaultValue, inherit);
        }

        /// <summary>
        ///     Устанавливает метаданные для данного класса
        /// </summary>
        public void SetMetadata<T>(T value)
        {
            // The metadata kind is taken from the static type T, not from the runtime type of the
            // value.
            parentMetadata.SetMetadata(TypeId<T>.Info, tClassInfo, value);
        }

        /// <summary>
        ///     Устанавливает метаданные для данного класса
        /// </summary>
        public void SetMetadata(TypeIdInfo attributeId, object value)
        {
            parentMetadata.SetMetadata(attributeId, tClassInfo, value);
        }


        private readonly PropertyMetadata parentMetadata;
    }
}
