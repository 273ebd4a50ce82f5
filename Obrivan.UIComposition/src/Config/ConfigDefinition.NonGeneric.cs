/*
 * Describes a config element by category and name, passing its view and view-model types to the
 * base definition and marking its container context as IConfigViewModel.
 */
using System;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition.Config
{
    public class ConfigDefinition : FreeElementDefinition
    {

        public ConfigDefinition(string category, string name, MetadataCollection metadata, Type viewModelInterface,
                                Type viewModel, Type viewInterface, Type view)
            : base(viewModelInterface, viewModel, viewInterface, view)
        {
            this.Category = category;
            this.Name = name;
			
			// Null metadata skips this assignment, so Metadata keeps whatever value the base
			// constructor left.
			if(metadata != null)
				this.Metadata = metadata;
			
            this.ContainerContext = typeof (IConfigViewModel);
		}
		
		public string Category {get; private set;}
		public string Name {get; private set;}
		
    }
}
