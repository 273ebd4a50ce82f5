using Obrivan.Core;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    /// <summary>
    /// Holds the display information that can be associated with a category of the property grid
    /// like its name, description, StyleKey, TemplateKey etc.
    /// </summary>
    public class CategoryDisplayInfo
    {
        #region Style Key

        /// <summary>
        /// Gets the Style for category values.
        /// </summary>   
        public string StyleKey { get; set; }

        #endregion


        #region Category Name methods

        private string categoryName;

        /// <summary>
        /// Gets the name of the category in code.
        /// </summary>              
        public string CategoryName
        {
            get
            {
                return categoryName;
            }
            set
            {
                // Stored as given with no check: null or empty names are accepted, and no change
                // notification is raised, so bound views will not refresh.
                categoryName = value;
            }
        }

        #endregion

        #region Display Name methods

        /// <summary>
        /// Stays null until set; the getter never falls back to CategoryName, so an unset display
        /// name shows nothing.
        /// </summary>
        private string displayName;

        /// <summary>
        /// Gets the display name of a category.
        /// </summary>        
        public virtual string DisplayName
        {
            // Virtual so a subclass can supply its own label; this base version only returns the
            // last value set.
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
            }
        }
        #endregion

        #region CategoryDescription methods

        private string categoryDescription;

        /// <summary>
        /// Gets the description of the Category.
        /// </summary>
        public string CategoryDescription
        {
            get
            {
                return categoryDescription;
            }
            set
            {
                // Same rule as the name: stored unchecked, without notification.
                categoryDescription = value;
            }
        }

        #endregion

        #region TemplateKey methods

        /// <summary>
        /// Gets the template associated with the category.
        /// </summary>
        public string TemplateKey { get; set; }

        #endregion


        #region OrderIndex methods

        /// <summary>
        /// Gets the order in which the Category should appear in the property grid.
        /// </summary>
        public int OrderIndex { get; set; }

        #endregion

        #region IsBrowsable methods

        /// <summary>
        /// Gets whether the category is visible.
        /// </summary>
        public bool IsBrowsable { get; set; }

        #endregion
    }
}
