using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Input;
using Obrivan.UIComposition.Shortcuts.ShortcutBindings;
using Obrivan.UIComposition.Shortcuts.UserGesture;
using Obrivan.Data.ScmlParser;
using Obrivan.Data.ScmlParser.Resolvers.Object;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts
{
    /// <summary>
	/// Represents a collection of shortcuts that play together at runtime. Can be saved and loaded.
	/// </summary>
	public class ShortcutProfile: ICloneable
	{
        /// <summary>
		/// Raw profile.
		/// </summary>
		RegisteredCommandShortcutInformationCollection commandInformation;

		static readonly GenericScmlSerializer<ShortcutProfile> profileSerializer;

        bool isDefaultProfile;
		string name;
        
        #region PROPERTIES
		/// <summary>
		/// Initializes a new instance of the <see cref="ShortcutProfile"/> class.
		/// </summary>
		public ShortcutProfile()
			: this(false)
		{
		}

		/// <summary>
		/// Creates a new shortcut profile.
		/// </summary>
		/// <param name="isDefault">Is set to fixed default profile.</param>
		public ShortcutProfile(bool isDefault)
		{
			IsDefaultProfile = isDefault;
		}

	    /// <summary>
		/// Gets a value indicating whether this instance is fixed default profile.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is fixed default profile; otherwise, <c>false</c>.
		/// </value>
		public bool IsDefaultProfile
		{
			get { return isDefaultProfile; }
			private set { isDefaultProfile = value; }
		}

		/// <summary>
		/// Gets or sets the name of this instance.
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Gets or sets the underlying shortcut collection.
		/// </summary>
		public RegisteredCommandShortcutInformationCollection CommandInformation
		{
			get
			{
				return commandInformation;
			}
			set
			{
				// Reassigning the same instance keeps it as it is, without copying or restamping.
				if(commandInformation == value)
				{
					return;
				}

				// Assigning null throws here unless the field is also null.
				commandInformation = new RegisteredCommandShortcutInformationCollection(value.ToList());
                // Every stored item takes this profile's IsDefaultProfile flag.
                commandInformation.ForEach(a => a.IsDefaultProfile = IsDefaultProfile);
			}
		}

        #endregion

        #region METHODS

        /// <summary>
        /// Keeps only entries whose Command is set, then adds clones of default entries whose
        /// command name is not among those kept. The lookup skips dead entries, so a dead entry
        /// never blocks its default from being added. CommandInformation must already be set.
        /// </summary>
        internal void PruneDeadShortcuts(ShortcutProfile defaultProfile)
        {
            // Get all existing command shortcuts
            var lookup = new HashSet<string>(this.commandInformation.Where(a => a.Command != null).Select(a => a.CommandName));
            // Find default commands that do not exist in the existing profile and return copies of them
            var newCommands =
                defaultProfile.CommandInformation
                .Where(d => !lookup.Contains(d.CommandName))
                .Select(d => d.Clone());

            // New command shortcuts are the old shortcuts (removed dead informations) joined together with the new shortcuts
            this.commandInformation =
                 new RegisteredCommandShortcutInformationCollection(
                            this.commandInformation.Where(a => a.Command != null).Concat(
                                 newCommands)
                                     .ToList());
        }

		/// <summary>
		/// Converters and namespaces are registered once, before any Load or Save can run.
		/// </summary>
		static ShortcutProfile()
		{
			profileSerializer = new GenericScmlSerializer<ShortcutProfile>();
			profileSerializer.RegisterConverter<Key, KeyEnumConverter>();
			profileSerializer.RegisterConverter<MouseButton, MouseButtonEnumConverter>();
			profileSerializer.RegisterConverter<ModifierKeys, ModifiersEnumConverter>();

			var typeInAssemblyToSearch = typeof (UserGestureSequenceShortcutInputBinding);
			profileSerializer.RegisterNamespace(typeInAssemblyToSearch.Assembly.GetName().Name, typeInAssemblyToSearch.Namespace);
			
			typeInAssemblyToSearch = typeof (EmptyShortcutBinding);
			profileSerializer.RegisterNamespace(typeInAssemblyToSearch.Assembly.GetName().Name, typeInAssemblyToSearch.Namespace);
		}

		public static ShortcutProfile Load(TextReader reader)
		{
			return profileSerializer.Deserialize(reader);
		}

		public void Save(TextWriter writer)
		{
			profileSerializer.Serialize(this, writer);
		}

		/// <summary>
		/// The parameterless constructor makes the clone non-default, and the setter then stamps
		/// false onto every cloned item.
		/// </summary>
		public ShortcutProfile Clone()
		{
		    return new ShortcutProfile()
		    {
                CommandInformation = new RegisteredCommandShortcutInformationCollection(CommandInformation.Select(s => s.Clone()).ToList()),
                Name = Name
            };
		}
        #endregion
        object ICloneable.Clone()
        {
            return Clone();
        }

        #region CONVERTER
		class KeyEnumConverter : EnumConverter
		{
			public KeyEnumConverter() : base(typeof(Key))
			{
			}
		}

		class MouseButtonEnumConverter : EnumConverter
		{
			public MouseButtonEnumConverter() : base (typeof(MouseButton))
			{
			}
		}

		class ModifiersEnumConverter : ValueConverterBase
		{
            readonly List<Func<Enum, string>> toStringConv = new List<Func<Enum, string>>();


            public ModifiersEnumConverter()
            {
                // ModifierKeys.None is zero, so HasFlag(None) is true for every value and "None"
                // is always among the written parts. Reading it back ORs in zero and changes
                // nothing.
                toStringConv = Enum.GetValues(typeof (ModifierKeys)).Cast<Enum>()
                    .Select(_ => new Func<Enum, string>(m => m.HasFlag(_) ? _.ToString() : null)).ToList();
            }
			public override object ConvertOverride(object target, string value)
			{
			    // Each part must be a ModifierKeys member name, e.g. "Control|Shift" gives Control
			    // | Shift. Empty text splits into one empty part and fails to parse.
			    var parsedModifiers = value.AssertParameterNotNull("value").Split('|');

			    return parsedModifiers.Select(a => (ModifierKeys)Enum.Parse(typeof(ModifierKeys), a))
			        .Aggregate(ModifierKeys.None, (a,c) => c | a);
			}

			public override TypeResolverResult CanConvertOverride(string value)
			{
				try
				{
				    // Convertibility is tested by converting, and any exception means the text is
				    // rejected.
				    ConvertOverride(null, value);
					return TypeResolverResult.NoError;
				}
				catch
				{
					return new TypeResolverResult("Cannot convert to type");
				}
			}



		    protected override string ConvertBackOverride(object source, object value)
		    {
		        var v = (Enum)value;
		        return toStringConv.Select(a => a(v)).Where(a => !a.IsNullOrEmpty()).Aggregate("|");
		    }
		}
		#endregion

    }


}
