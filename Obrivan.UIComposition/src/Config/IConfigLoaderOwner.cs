namespace Obrivan.UIComposition.Config
{
    public interface IConfigLoaderOwner
    {
       /// <summary>
       /// Settable, so the publisher can be attached after the owner is built.
       /// </summary>
       IConfigLoaderPublisher Loader { get; set; }
    }

   /// <summary>
   /// Receives both old and new values, so listeners see the change itself.
   /// </summary>
   public interface IConfigLoaderPublisher
   {
       /// <summary>
       /// This method is called when the loader's property changes because of a UI binding.
       /// </summary>
       /// <param name="propName">Specifies the name of the property.</param>
       /// <param name="oldValue">Specifies the old value of the property.</param>
       /// <param name="newValue">Specifies the new value of the property.</param>
       void PublishEvent(string propName, object oldValue, object newValue);
   }
}
