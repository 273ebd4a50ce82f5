/*
 * An immutable record that pairs a target type and a metadata type with a metadata value, set once
 * through the constructor.
 */
namespace Obrivan.Dependency
{
  public class PropertyMetadataRegistrationInfo
  {
    public PropertyMetadataRegistrationInfo(TypeIdInfo forType, TypeIdInfo metadataType, object value)
    {
      ForType = forType;
      MetadataType = metadataType;
      Value = value;
    }

    public TypeIdInfo ForType { get; private set; }

    public TypeIdInfo MetadataType { get; private set; }

    public object Value { get; private set; }
  }
}
