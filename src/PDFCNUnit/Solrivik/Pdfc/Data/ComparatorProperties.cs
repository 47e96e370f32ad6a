using System;
using System.Collections.Generic;

namespace PDFCNUnit.Solrivik.Pdfc.Data
{
    internal class ComparatorProperties
    {
        private Dictionary<ComparatorProperty, String> properties = new Dictionary<ComparatorProperty, String>();

        /// <summary>
        /// Set a value for the specified key.
        /// If value is null the property will be removed.
        /// </summary>       
        ///  <param name="key">a ComparatorProperty instance</param>
        ///  <param name="value">value</param>
        internal void SetComparerProperty(ComparatorProperty key, string value)
        {
            // Keys 0 to 2 are the boolean properties. They accept only "true" or "false" in any
            // letter case.
            if ((int)key < 3)
            {
                if (value == null || (!(bool.TrueString.ToLower().Equals(value.ToLower())) && !(bool.FalseString.ToLower().Equals(value.ToLower()))))
                {
                    throw new ArgumentException("A boolean value is required for property " + key.ToString());
                }
            }
            if (value != null)
            {
                properties[key] = value;
            }
            else
            {
                properties.Remove(key);
            }
        }

        /// <summary>
        /// Return the property value specified by the key.
        /// If the property key is of boolean type and not found TRUE is returned as default
        /// (used for instance for CREATE_IMAGES property 
        /// </summary>
        /// <param name="key">a ComparatorProperty instance</param>
        /// <returns>the property value</returns>

        public String GetProperty(ComparatorProperty key)
        {
            string value;
            properties.TryGetValue(key, out value);
            // A missing key yields "True". This makes every boolean property default to enabled.
            return value == null ? bool.TrueString : value;
        }

        public bool IsCreateImages(){
        
         return bool.Parse(GetProperty(ComparatorProperty.createImages));
        }
        
        public bool IsCreateTextSelectionData(){
        
         return bool.Parse(GetProperty(ComparatorProperty.createTextSelectionData));
        }
        
        public bool IsCreateHighlightData(){
        
         return bool.Parse(GetProperty(ComparatorProperty.createHighlightData));
        }

    }
}
