/*
 * Metadata holding a delegate that turns a shortcut binding into display text; it applies only to
 * a ShortcutDefinitionManager, allows a single instance, and ignores registration and override
 * callbacks.
 */
using System;
using Obrivan.Metadata;
using Unity;

namespace Obrivan.UIComposition.Shortcuts {
	public class DefaultShortcutDisplayText : IDefinitionMetadata, ICloneable {
		private Func<IShortcutBinding, string> nameGetter;

		public Func<IShortcutBinding, string> NameGetter {
			get {
				return nameGetter;
			}
			set {
				nameGetter = value;
			}
		}

		public bool SupportsMultiple {
			get { return false; }
		}

		public void OwnerRegistered(IUnityContainer container, object newOwner) {
		}

		public void Overridden(IUnityContainer container, object oldOwner) {
		}

		public bool IsContainerSupported(object container) {
			return container is ShortcutDefinitionManager;
		}

		/// <summary>
		/// MemberwiseClone is a shallow copy, so the clone shares the same NameGetter delegate.
		/// </summary>
		public object Clone() {
			return MemberwiseClone();
		}
	}
}
