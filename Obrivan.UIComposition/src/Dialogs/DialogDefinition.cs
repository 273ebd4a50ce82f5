/*
 * Describes a dialog by its view-model and view types and sets its container context to DialogSvc.
 * DialogSvc looks up definitions under its own type, so this is how it finds them.
 */
using System;
using Obrivan.CAL.Services;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition.Dialogs
{
	public class DialogDefinition : UIElementDefinition
	{
		public DialogDefinition(Type viewModelInterface, Type viewModel, Type viewInterface, Type view)
			: base(viewModelInterface, viewModel, viewInterface, view)
		{
			ContainerContext = typeof (DialogSvc);
		}
	}


	/// <summary>
	/// Passes the four type arguments to the base constructor.
	/// </summary>
	public class DialogDefinition<TIViewModel, TViewModel, TIView, TView> : DialogDefinition
	{
		public DialogDefinition()
			: base(typeof(TIViewModel), typeof(TViewModel), typeof(TIView), typeof(TView))
		{
		}
	}
}
