namespace Obrivan.Controls.AttachedProperties {
	/// <summary>
	/// Handler of RectangleSelection.SelectionCompleted.
	/// </summary>
	public delegate void RectangleSelectionCompleted(object sender, RectangleSelectionEventArgs e);
}
