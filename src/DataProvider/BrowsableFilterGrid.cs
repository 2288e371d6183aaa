namespace DataProvider {
    using System;
    using System.ComponentModel;
    using System.Resources;
    using System.Drawing;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Reflection;

    /// <summary>
    /// A class that inherits from PropertyGrid to expand the existing functionality of the PropertyGrid.
    /// This class contains 
    /// - 1 Show All Button
    /// - 1 Show Required only Button
    /// - 1 Separator
    /// </summary>
    internal sealed class BrowsableFilterGrid:PropertyGrid 
    {
        private ToolStripButton requiredPropertiesOnlyButton = null;
        private ToolStripButton showAllButton = null;
        private Attribute browsableAttribute = null;

        /// <summary>
        /// Default Constructor.
        /// </summary>
        /// <exception cref="System.Exception">
        /// A <see cref="Exception"/> 
        /// </exception>
        public BrowsableFilterGrid() : this(null)
        {
        }

        /// <summary>
        /// Event Handler for the OnSelectedObjectChanged events.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnSelectedObjectsChanged(EventArgs args)
        {
            base.OnSelectedObjectsChanged(args);
            foreach (Control control in Controls)
                if (control is ToolStrip && showAllButton != null && !((ToolStrip)control).Items.Contains(showAllButton))
                { ((ToolStrip)control).Items.Insert(0, new ToolStripSeparator()); ((ToolStrip)control).Items.Insert(0, showAllButton); ((ToolStrip)control).Items.Insert(0, requiredPropertiesOnlyButton); }
        }

        /// <summary>
       /// Constructor.
       /// </summary>
       /// <param name="browsableAttribute"></param>
       /// <exception cref="System.Exception">
       /// A <see cref="Exception"/> 
       /// </exception>
       public BrowsableFilterGrid(Attribute browsableAttribute):this(browsableAttribute,null)
       {
       }
       
       /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="browsableAttribute"></param>
        /// <param name="resourceManager"></param>
        /// <exception cref="System.Exception">
        /// A <see cref="Exception"/> 
        /// </exception>
       public BrowsableFilterGrid(Attribute browsableAttribute, ResourceManager resourceManager)
       {
           foreach(Control control in Controls)
           {
               if (control is ToolStrip)
               {
                   ToolStrip toolStrip = control as ToolStrip;
                   ToolStripSeparator toolStripSeparator = new ToolStripSeparator();

                   toolStrip.Items.Insert(0,toolStripSeparator);

                   showAllButton = new ToolStripButton();
                   showAllButton.Text = GetResourceString(resourceManager,"showAllButton.Text","Show All");
                   showAllButton.ToolTipText = GetResourceString(resourceManager,"showAllButton.ToolTipText","Show All");
                   showAllButton.CheckOnClick = false;
                   showAllButton.Checked = true;
                   showAllButton.Image = GetResourceImage(resourceManager,"ShowAllButton.png");
                   showAllButton.Click+=new EventHandler(OnButtonClicked);

                   requiredPropertiesOnlyButton = new ToolStripButton();
                   requiredPropertiesOnlyButton.Text = GetResourceString(resourceManager,"showRequiredButton.Text","Show Required");
                   requiredPropertiesOnlyButton.ToolTipText = GetResourceString(resourceManager,"showRequiredButton.ToolTipText","Show Required");
                   requiredPropertiesOnlyButton.CheckOnClick = false;
                   requiredPropertiesOnlyButton.Checked = false;
                   requiredPropertiesOnlyButton.Image = GetResourceImage(resourceManager,"ShowRequiredButton.png");
                   requiredPropertiesOnlyButton.Click +=new EventHandler(OnButtonClicked);

                   toolStrip.Items.Insert(0, showAllButton);
                   toolStrip.Items.Insert(0, requiredPropertiesOnlyButton);

                   if (browsableAttribute != null)
                   {
                        this.browsableAttribute = browsableAttribute;
                   }

                   OnShowRequiredOnly();
               }
           }
       }

       /// <summary>
       /// Resolves Strings from the resource file.
       /// </summary>
       /// <param name="resourceManager"></param>
       /// <param name="key"></param>
       /// <param name="defaultValue"></param>
       /// <returns></returns>
       /// <exception cref="System.Exception">
       /// A <see cref="Exception"/> 
       /// </exception>
       private static String GetResourceString(ResourceManager resourceManager, String key, String defaultValue)
       {
            String result = null;

            if (resourceManager != null)
            {
                 result = resourceManager.GetString(key);
            }
            return result == null? defaultValue:result;
       }
       #region Ovverriden methods


       /// <summary>
        /// Overrides the OnLayout method to make the toolbar. This happens by accessing the controls in the Controls collection
        /// and looking for the Toolstrip.
        /// </summary>
        /// <param name="args"></param>
        /// <exception cref="System.Exception">
        /// A <see cref="Exception"/> 
        /// </exception>
       protected override void OnLayout(LayoutEventArgs args) 
       {
           foreach(Control control in Controls)
           {
               if (control is ToolStrip)
               {
                   ToolStrip toolStrip = control as ToolStrip;
                   toolStrip.Size = toolStrip.GetPreferredSize(Size.Empty);
               }
           }
           base.OnLayout(args);

       }

       #endregion 

       #region Utility methods
       /// <summary>
        /// Resolves bitmap images for the Toolstrip.
        /// </summary>
        /// <param name="resourceManager"></param>
        /// <param name="imageName"></param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// A <see cref="Exception"/> 
        /// </exception>
       private Image GetResourceImage(ResourceManager resourceManager,string imageName)
       {
           if (resourceManager != null)
           {
               Image resourceImage = resourceManager.GetObject(imageName) as Image;
               if (resourceImage != null) {
                   return resourceImage;
               }
           }
           return new Bitmap(this.GetType().Assembly.GetManifestResourceStream(imageName));
       }



       #region Event handlers
      /// <summary>
       /// Event handler for the ToolstripButtons.
       /// </summary>
       /// <param name="sender"></param>
       /// <param name="e"></param>
       /// <exception cref="System.Exception">
       /// A <see cref="Exception"/> 
       /// </exception>
       private void OnButtonClicked(object  sender, EventArgs e)
        {
            if (sender is ToolStripButton) 
            {
                ToolStripButton clickedButton = sender as ToolStripButton;
                if (clickedButton != null) 
                {
                    clickedButton.Checked = true;
                    if (clickedButton.Equals(requiredPropertiesOnlyButton))
                    {
                        showAllButton.Checked = !requiredPropertiesOnlyButton.Checked;
                    }
                    else 
                    {
                        requiredPropertiesOnlyButton.Checked = !showAllButton.Checked;
                    }
                }
            }
            OnShowRequiredOnly();
        }
       
        /// <summary>
        /// A method which causes the browsability of properties to be made dynamic.
        /// </summary>
        /// <exception cref="System.Exception">
        /// A <see cref="Exception"/> 
        /// </exception>
        private void OnShowRequiredOnly()
        {
            if (requiredPropertiesOnlyButton != null && browsableAttribute != null)
            {
                if (requiredPropertiesOnlyButton.Checked && !BrowsableAttributes.Matches(browsableAttribute))
                {
                    AddBrowsableAttribute(browsableAttribute);
                }
                else if (!requiredPropertiesOnlyButton.Checked && BrowsableAttributes.Matches(browsableAttribute))
                {
                    ResetBrowsableAttribute(browsableAttribute);
                }
                Refresh();
            }
        }

       #endregion

       #region Methods that deal with the Browsable property


       /// <summary>
       /// A method which adds a BrowsableAttribute to the AttributeCollection which is a type in this assembly.
       /// </summary>
       /// <param name="attribute"></param>
       /// <exception cref="System.Exception">
       /// A <see cref="Exception"/> 
       /// </exception>
        private void AddBrowsableAttribute(Attribute attribute) 
        {
            if (attribute == null) 
            {
                return;
            }
            Attribute[] attributes = new Attribute[BrowsableAttributes.Count + 1];
            BrowsableAttributes.CopyTo(attributes,0);
            attributes[BrowsableAttributes.Count] = attribute;
            BrowsableAttributes = new AttributeCollection(attributes);
        }

        /// <summary>
        /// A method which selectively removes a BrowsableAttribute from the BrowsableAttributes collection and then makes a new BrowsableAttributes
        /// collection.
        /// </summary>
        /// <param name="attribute"></param>
        /// <exception cref="System.Exception">
        /// A <see cref="Exception"/> 
        /// </exception>
        private void ResetBrowsableAttribute(Attribute attribute) 
        {
            if (attribute == null) 
            {
                return;
            }
            List<Attribute> attributes = new List<Attribute>();
            foreach(Attribute attr in BrowsableAttributes) 
            {
                if (!attr.GetType().Equals(attribute.GetType())) 
                {
                    attributes.Add(attr);
                }
            }
            BrowsableAttributes = new AttributeCollection(attributes.ToArray());        
        }
        #endregion

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
        }

        #endregion
    }
}
