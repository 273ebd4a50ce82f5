/*
 * Keeps a registry of predefined DongoureSets and applies a set by running its configuration
 * actions against the container. Sets are filled through AddActionToDongoureSet during definition
 * registration, or read from serialized sources. The configurator also listens to the command,
 * menu and context-menu definition services and tracks nested registrations on a scope stack. An
 * owner is pushed only when its registration count allows it, and the matching completion event
 * pops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrivan.CAL;
using Obrivan.CAL.Services;

using Obrivan.Data.ScmlParser;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Common.Registration;
using Obrivan.UIComposition.ContextMenus;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;

using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class UIConfigurator
    {
        #region Auto-configuration

        [Service]
        protected IUnityContainer UnityContainer { get; set; }

        [Service]
        protected UIDefinitionManager UIDefinitionManager { get; set; }

        [Service]
        protected UICommandManager UICommandManager { get; set; }

        [Service]
        protected MenuDefinitionManager MenuDefinitionManager { get; set; }

        [Service]
        protected ContextMenuDefinitionManager ContextMenuDefinitionManager { get; set; }

        #endregion

        /// <summary>
        /// The bottom entry is the configurator itself, pushed in the constructor; the top entry is
        /// the parent scope handed to each nested owner's registration counter.
        /// </summary>
        protected Stack<object> RegistrationScope { get; private set; }

        public UIConfigurator(IObjectInitializationService initSvc)
        {
            initSvc.AssertParameterNotNull("initSvc").Initialize(this);
            RegistrationScope = new Stack<object>();
            RegistrationScope.Push(this);

            Action<IObservableDefinitionService> setEvents = srv =>
            {
                srv.DefinitionRegistered += OnRegistered;
                // Both completion events go to OnRegistered, which only pops and checks the scope,
                // so one handler serves registration and unregistration.
                srv.DefinitionUnregistered += OnRegistered;
                srv.DefinitionRegistering += OnRegistering;
                srv.DefinitionUnregistering += OnUnregistering;
            };

            setEvents(UICommandManager);
            setEvents(MenuDefinitionManager);
            setEvents(ContextMenuDefinitionManager);
        }

        private static RegistrationInformation GetRegInfo(IMetadataOwner owner)
        {
            // Returns the owner's first RegistrationInformation, adding a new one to its metadata
            // when there is none, so later calls reuse the same counter.
            var result = owner.Metadata.OfType<RegistrationInformation>().FirstOrDefault();
            if (result == null)
            {
                result = new RegistrationInformation();
                owner.Metadata.Add(result);
            }
            return result;
        }

        virtual protected void OnRegistered(object sender, RegistrationEventArgs regInfo)
        {
            regInfo.AssertParameterNotNull("regInfo");
            // Pops whatever is on top; if it is not the completed owner, or is the configurator
            // itself, the stack is out of step and UnexpectedScopeFoundException is thrown.
            var poped = RegistrationScope.Pop();
            if (regInfo.Owner != poped || poped == this)
            {
                throw new UnexpectedScopeFoundException();
            }
        }

        virtual protected void OnRegistering(object sender, RegistrationEventArgs regInfo)
        {
            regInfo.AssertParameterNotNull("regInfo");

            var owner = regInfo.Owner;
            // The current top of the stack is the parent scope given to the counter; a nonzero
            // result cancels the registration, and the owner is pushed only when the result is
            // zero.
            regInfo.Cancel = GetRegInfo(owner).IncrementRegistrationCount(RegistrationScope.Peek()) != 0;
            if (!regInfo.Cancel)
            {
                RegistrationScope.Push(owner);
            }
        }

        virtual protected void OnUnregistering(object sender, RegistrationEventArgs regInfo)
        {
            regInfo.AssertParameterNotNull("regInfo");

            var owner = regInfo.Owner;
            // Mirrors OnRegistering with the decrement: a nonzero result cancels, and only a zero
            // result pushes the owner for the unregistered event to pop.
            regInfo.Cancel = GetRegInfo(owner).DecrementRegistrationCount(RegistrationScope.Peek()) != 0;
            if (!regInfo.Cancel)
            {
                RegistrationScope.Push(owner);
            }
        }

        #region Predefined Features

        private readonly GenericScmlSerializer<DongoureSet> featureSerializer = new GenericScmlSerializer<DongoureSet>();
        /// <summary>
        /// Keys compare by Equals and GetHashCode, so a boxed enum and its underlying integer are
        /// different codes.
        /// </summary>
        private readonly Dictionary<object, DongoureSet> predefinedDongoures = new Dictionary<object, DongoureSet>();

        public void DisableDefaultDongoureSet()
        {
            using (var defFeatures = new ApplicationDefaultDongoureStream())
            using (var dfStreamReader = new StreamReader(defFeatures))
            {
                var feature = featureSerializer.Deserialize(dfStreamReader);
                // The deserialized set must carry the stream's creation token, otherwise
                // UIConfiguratorException is thrown before any action runs.
                if (feature.CreationToken != ApplicationDefaultDongoureStream.CreationToken)
                    throw new UIConfiguratorException("Invalid feature file");
                DisableDongoureSet(feature);
            }
        }

        public void DisableDongoureSet(TextReader featureSource)
        {
            var feature = featureSerializer.Deserialize(featureSource);
            DisableDongoureSet(feature);
        }

        public void DisableDongoureSet(DongoureSet feature)
        {
            feature.AssertParameterNotNull("feature");
            // Actions run in list order against the container, and null entries are skipped.
            feature.DisableDongoureActions.Where(a => a != null).ForEach(a => a.Run(UnityContainer));
        }

        public DongoureSet GetDongoure(object featureCode)
        {
            return predefinedDongoures.GetValueOrDefault(featureCode);
        }

        public IEnumerable<object> RegisteredPredefinedDongoureIds
        {
            get
            {
                return predefinedDongoures.Keys;
            }
        }

        public void AddActionToDongoureSet(object featureCode, IUIConfigAction uiConfigToken)
        {
            // The first action for a code creates the set, named by the code's ToString; for code
            // 3 the set is named "3".
            var feature = predefinedDongoures.GetValueOrCreate(featureCode,
                                                            _ => new DongoureSet { Name = featureCode.ToString() });
            feature.DisableDongoureActions.Add(uiConfigToken);
        }

        #endregion

        #region parameters

        private readonly List<Type> registeredParameterTypes = new List<Type>();

        public IEnumerable<Type> RegisteredParameterTypes { get { return registeredParameterTypes; } }

        public void RegisterParameterType<T>()
        {
            RegisterParameterType(typeof(T));
        }

        public void RegisterParameterType(Type type)
        {
            type = type.AssertParameterNotNull("type");
            registeredParameterTypes.Add(type);
            // The type's assembly name and namespace are also registered with the set serializer;
            // a type registered twice appears twice in RegisteredParameterTypes.
            featureSerializer.RegisterNamespace(type.Assembly.GetName().Name, type.Namespace);
        }

        #endregion
    }
}
