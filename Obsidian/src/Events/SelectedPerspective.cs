/*
 * Specializes the generic SingleSelection base for System.Type values and adds no members of its
 * own.
 */
namespace Obsidian.Events
{
    using System;
    using Obrivan.CAL.Selection;


    public class SelectedPerspective : SingleSelection<Type>
    {
        #region Ctor
        #endregion
    }
	
	
}
