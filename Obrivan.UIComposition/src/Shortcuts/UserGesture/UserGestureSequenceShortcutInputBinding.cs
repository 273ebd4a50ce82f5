using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;
using Obrivan.UIComposition.ContextMenus;
using Unity;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// A shortcut made of a sequence of user gestures (keys, clicks). Its input bindings match
    /// through the IUserGestureSequencer registered in UnityContainer, when there is one.
    /// </summary>
    public class UserGestureSequenceShortcutInputBinding : ShortcutBindingBase, IUnityShortcutBinding
    {
        public UserGestureSequenceShortcutInputBinding()
        {
            Gestures = new UserGestureCollection();
            GesturePriority = int.MaxValue;
        }

        public UserGestureCollection Gestures { get; set; }

        /// <summary>
        /// Among sequences of the same length completed together, the lowest value runs.
        /// </summary>
        public int GesturePriority { get; set; }

        [XmlIgnore]
        public IUnityContainer UnityContainer { get; set; }

        protected virtual bool IsToggle
        {
            get { return false; }
        }

        public override InputBinding CreateBinding(ICommand command, ICommandAdapterOwner cmdAdapterOwner)
        {
            var binding = new UserGestureSequenceInputBinding
            {
                Command = AdaptCommand(command, cmdAdapterOwner),
                CommandParameter = cmdAdapterOwner
            };
            binding.Gesture = new UserGestureSequenceInputGesture(binding, Gestures, GesturePriority, GetSequencer())
            {
                IsToggle = IsToggle
            };
            return binding;
        }

        private IUserGestureSequencer GetSequencer()
        {
            if (UnityContainer == null || !UnityContainer.IsRegistered<IUserGestureSequencer>())
                return null;
            return UnityContainer.Resolve<IUserGestureSequencer>();
        }

        public override string CreateDefaultDisplayName()
        {
            return GestureSequenceFormatter.Default.ToString(Gestures);
        }

        /// <summary>
        /// Two gesture sequences match when they are made of the same gestures in the same order.
        /// </summary>
        public override bool Matches(IShortcutBinding binding)
        {
            var other = binding as UserGestureSequenceShortcutInputBinding;
            return other != null && other.GetType() == GetType()
                   && other.Gestures.Count == Gestures.Count
                   && Gestures.Zip(other.Gestures, (a, b) => a.MatchesGesture(b)).All(m => m);
        }
    }

    /// <summary>
    /// The input binding of a gesture sequence shortcut; its gesture is a
    /// UserGestureSequenceInputGesture.
    /// </summary>
    public sealed class UserGestureSequenceInputBinding : InputBinding
    {
    }

    /// <summary>
    /// A gesture sequence shortcut that runs its command when the sequence is made and again when
    /// its last gesture is released (a key held down switches something on while held).
    /// </summary>
    public class ToggleUserGestureSequenceShortcutInputBinding : UserGestureSequenceShortcutInputBinding
    {
        protected override bool IsToggle
        {
            get { return true; }
        }
    }
}
