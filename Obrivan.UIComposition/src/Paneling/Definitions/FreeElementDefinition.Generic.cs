/*
 * Lets a free element definition be declared through type arguments, which are passed to the base
 * constructor as types.
 */
using Obrivan.UIComposition.Common;
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Paneling.Definitions
{
    public class FreeElementDefinition<TIViewModel,TViewModel, TIView, TView> : FreeElementDefinition
    {
        public FreeElementDefinition() : base(typeof(TIViewModel), 
            typeof(TViewModel), 
            typeof(TIView), 
            typeof(TView))
        { }
    }
}
