using System.Collections.Generic;
using Obrivan.Dependency;
using Obrivan.Utils;

namespace Obrivan.Dependency
{
    /// <summary>
    /// Stores one list of metadata values per attribute id, using the sorted entry array.
    /// </summary>
    internal class PropertyTypeMetadata : DepObjectBase
    {
        public IEnumerable<object> GetMetadata(int attrId)
        {
            return (IEnumerable<object>)GetValue(LookupEntry(attrId));
        }

        /// <summary>
        ///     Добавляет новый атрибут
        /// </summary>
        /// <param name="supportsMultiple"> Если false, то сперва все предыдущие атрибуты этого типа удаляются </param>
        public void AddMetadata(int attrId, object attribute, bool supportsMultiple)
        {
            var valueResult = LookupEntry(attrId);

            // Получаем список атрибутов
            var metadataList = (List<object>)GetValue(valueResult);

            if (metadataList == null)
            {
                // Если атрибутов ещё не было, создаем список
                metadataList = new List<object>();
                // The list is stored by reference, so later additions land in the stored list
                // without another SetValue.
                SetValue(valueResult, attrId, metadataList);
            }

            // Если несколько атрибутов одного типа не поддерживаются, старые удаляются
            if (!supportsMultiple)
            {
                // Clearing happens after creation so a single-valued attribute always ends with
                // exactly one item.
                metadataList.Clear();
            }

            metadataList.Add(attribute);
        }
    }
}
