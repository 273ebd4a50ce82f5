using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
using System.Windows;

namespace Obrivan.UIComposition.Shortcuts
{
    /// <summary>
    /// Provides configuration for the handling of preview events vs regular events for shortcut binding
    /// </summary>
    public class UsePreviewEventsForShortcuts : CommandMetadata
    {
        /// <summary>
        /// Defaults to true in the constructor.
        /// </summary>
        bool usePreviewEvents;
        /// <summary>
        /// Gets or sets whether or not to use preview events for bindings.
        /// </summary>
        public bool UsePreviewEvents
        {
            get { return usePreviewEvents; }
            set { usePreviewEvents = value; }
        }

        public UsePreviewEventsForShortcuts()
        {
            this.UsePreviewEvents = true;
        }

        /// <summary>
        /// Several instances of this metadata may be attached to one command.
        /// </summary>
        public override bool SupportsMultiple
        {
            get { return true; }
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }
    
    /// <summary>
    /// Repeats are allowed by default and the priority starts at 0. At most one instance can be
    /// attached per command.
    /// </summary>
    public class CommonGestureConfiguration : CommandMetadata, IInheritableDefinitionMetadata
    {
        bool allowRepeats;
        public CommonGestureConfiguration()
        {
            this.AllowRepeats = true;
        }

        public bool AllowRepeats
        {
            get { return allowRepeats; }
            set { allowRepeats = value; }
        }

        int gesturePriority;
        public int GesturePriority
        {
            get { return gesturePriority; }
            set { gesturePriority = value; }
        }
        
        public override bool SupportsMultiple
        {
            get { return false; }
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }

    /// <summary>
    /// An information metadata object which tells the shortcut manager additional information about commands and how they are used.
    /// </summary>
    public class ShortcutInformation : CommandMetadata
    {
        /// <summary>
        /// Commands allow shortcuts unless this metadata turns them off. CommandGroup and
        /// SupportedPanels start as null.
        /// </summary>
        public ShortcutInformation()
        {
            this.AllowShortcuts = true;
        }
        public override bool SupportsMultiple
        {
            get { return false; }
        }

        bool allowShortcuts;
        /// <summary>
        /// Gets or sets whether or not this command supports shortcut binding functionality
        /// </summary>
        public bool AllowShortcuts
        {
            get { return allowShortcuts; }
            set { allowShortcuts = value; }
        }

        MenuPath commandGroup;
        /// <summary>
        /// Gets or sets the command's navigation group.  When the command is part of a group, a shortcut update will affect all commands in
        /// that group.
        /// </summary>
        public MenuPath CommandGroup
        {
            get { return commandGroup; }
            set { commandGroup = value; }
        }

        TypeCollection supportedPanels;
        /// <summary>
        /// Gets or sets the panels for which this command supports auto-shortcutting.
        /// </summary>
        public TypeCollection SupportedPanels
        {
            get { return supportedPanels; }
            set { supportedPanels = value; }
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }
}
