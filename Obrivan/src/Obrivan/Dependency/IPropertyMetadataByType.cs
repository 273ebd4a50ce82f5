using System;
using System.Collections.Generic;

namespace Obrivan.Dependency
{
    /// <summary>
    /// A property's metadata as seen from one class.
    /// </summary>
    public interface IPropertyMetadataByType
    {
        IEnumerable<object> GetMetadata(TypeIdInfo attributeId, bool inherit = true);

        IEnumerable<TMetadata> GetMetadata<TMetadata>(bool inherit = true);

        TResult GetMetadataValue<TMetadata, TResult>(Func<TMetadata, TResult> selector, TResult defaultValue = default(TResult), bool inherit = true);

        void SetMetadata<T>(T value);

        void SetMetadata(TypeIdInfo attributeId, object value);
    }
}
