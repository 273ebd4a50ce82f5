/*
 * Holds a configuration type and creates instances of it through its public parameterless
 * constructor, attaching the given loader to each new object.
 */
using System;
using System.Reflection;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Config
{
    class ConfigType<TInterface>
        where TInterface: class, IConfiguration
    {
        public Type configType;

        public Object Ctor(ConfigLoader<TInterface> loader)
        {
            // GetConstructor with an empty type array finds only a public parameterless
            // constructor; when none exists, AssertNotNull reports MissingDefaultConstructor with
            // the type name.
            ConstructorInfo ctor = configType.GetConstructor(new Type[0]).
                AssertNotNull(ErrorMessages.MissingDefaultConstructor, configType.Name);
            // configType must implement IConfigLoaderOwner, or this cast fails.
            IConfigLoaderOwner result = (IConfigLoaderOwner )ctor.Invoke(new object[0]);
            result.Loader = loader;
            return result;
        }
    }
}
