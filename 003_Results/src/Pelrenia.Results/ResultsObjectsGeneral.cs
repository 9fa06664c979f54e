/*
 * Stores a result object generically: a display name, a class, typed lists of indexed parameters
 * and of named properties, and child objects. The lists start null and are filled by callers.
 * ResetAll returns an object to that empty state by nulling every parameter and property list and
 * then emptying Children.
 */
using System;
using System.Collections.Generic;
using BaseLibrary.Math;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    #nullable disable

    public class ResultsObjectsGeneral : IResults
    {
        private string _name = string.Empty;
        public string Name
        {
            // A null, empty or whitespace-only name falls back to ObjectClass, so Name set to "  "
            // with ObjectClass "Peak" reads as "Peak"; since _name starts empty, an unnamed object
            // shows its class, or null if that is unset too.
            get
            {
                if (!string.IsNullOrWhiteSpace(_name))
                {
                    return _name;
                }
                else
                {
                    return ObjectClass;
                }
            }
            set
            {
                _name = value;
            }
        }
        public string ObjectClass { get; set; }

        /// <summary>
        /// Each parameter list pairs an index with the name and value, while the property lists
        /// below hold only a name and a value.
        /// </summary>
        public List<(int Index, string Name, NumberESD Value)> ParametersNumber { get; set; }

        public List<(int Index, string Name, NumberESD[] Value)> ParametersArrayNumber { get; set; }

        public List<(int Index, string Name, int Value)> ParametersInteger { get; set; }

        public List<(int Index, string Name, int[] Value)> ParametersArrayInteger { get; set; }

        public List<(int Index, string Name, bool Value)> ParametersBoolean { get; set; }

        public List<(int Index, string Name, string Value)> ParametersOthers { get; set; }

        public List<(string Name, NumberESD Value)> PropertiesNumber { get; set; }

        public List<(string Name, NumberESD[] Value)> PropertiesArrayNumber { get; set; }

        public List<(string Name, int Value)> PropertiesInteger { get; set; }

        public List<(string Name, int[] Value)> PropertiesArrayInteger { get; set; }

        public List<(string Name, bool Value)> PropertiesBoolean { get; set; }

        public List<(string Name, string Value)> PropertiesOthers { get; set; }



        public List<ResultsObjectsGeneral> Children { get; set; }

        public ResultsObjectsGeneral[] UniqueChildren { get; set; }


        #region Constructors

        public ResultsObjectsGeneral() { }

        #endregion

        #region Methods



        /// <summary>
        /// Children is cleared rather than set to null, so anyone holding that list sees it empty
        /// afterwards; a null Children stays null.
        /// </summary>
        public void ResetAll()
        {
            SetNullAllProperties();
            SetNullAllParameters();
            Children?.Clear();
        }

        public void SetNullAllProperties()
        {
            PropertiesNumber = null;
            PropertiesArrayNumber = null;
            PropertiesInteger = null;
            PropertiesArrayInteger = null;
            PropertiesBoolean = null;
            PropertiesOthers = null;
        }

        /// <summary>
        /// Mirrors SetNullAllProperties for the six parameter lists; afterwards any reader has to
        /// handle these lists being null.
        /// </summary>
        public void SetNullAllParameters()
        {
            ParametersNumber = null;
            ParametersArrayNumber = null;
            ParametersInteger = null;
            ParametersArrayInteger = null;
            ParametersBoolean = null;
            ParametersOthers = null;
        }


        #endregion



    }
}
