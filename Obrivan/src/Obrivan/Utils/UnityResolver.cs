using Unity;

namespace Obrivan.Utils
{
    /// <summary>
    /// Unity offers Resolve&lt;T&gt;() only as an extension method; IL emitted by the object
    /// initializers calls this static generic method (with OpCodes.Call) instead.
    /// </summary>
    public static class UnityResolver
    {
        public static T Resolve<T>(IUnityContainer container)
        {
            return container.Resolve<T>();
        }
    }
}
