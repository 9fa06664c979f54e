/*
 * Copies the parameters and properties of an ObjectBase into a ResultsObjectsGeneral, turning each
 * calculated node into a NumberESD that carries its value, ESD, format and node text. GetResults
 * first has the object compute ESDs across all its nodes, then copies the object class, then fills
 * parameters and then properties. GetPropertyList repeats this for each object of a sequence into
 * a cleared collection. Values are split by kind into separate lists of the result object, and
 * each list is reused: a position already present is overwritten in place, otherwise a new entry
 * is appended. Parameter entries keep the source index and an identifier, while property entries
 * keep only the identifier.
 */
using BaseLibrary.DependencyInjection;
using BaseLibrary.Numbers;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;

namespace Pelrenia.Objects
{
    public static class GetterResultsObjectsMethods
    {

        /// <summary>
        /// Shared by every call of this static class and used only to derive indexed identifiers
        /// for repeated parameter names; it is set once, in the static constructor.
        /// </summary>
        private static readonly IPelreniaTextServices pelreniaTextServices;
    
        /// <summary>
        /// Initializes a new instance of the GetterResultsObject class.
        /// </summary>
        static GetterResultsObjectsMethods()
        {
            // When the container's resolve returns null, a new PelreniaTextServices is used
            // instead, so later calls never have to check the field for null.
            pelreniaTextServices = Locator.ConstantContainer.Resolve <IPelreniaTextServices>() ??  new PelreniaTextServices();
        }


        /// <summary>
        /// The object-wide ESD calculation runs before anything is read, so the values copied by
        /// GetParameters and GetProperties reflect the carriers passed in. The result object is
        /// filled in place and not returned.
        /// </summary>
        public static void GetResults(ObjectBase objbase, ResultsObjectsGeneral resultProfObj, CarrierToCalcule carrierCalc, CarrierPhase carrierPha = null, CarrierReflection carrierRef = null)
        {
            objbase.CalculeAllESDNode(carrierCalc, carrierRef);
            resultProfObj.ObjectClass = objbase.ObjectClass;

            GetParameters(objbase, resultProfObj, carrierCalc, carrierPha, carrierRef);
            GetProperties(objbase, resultProfObj, carrierCalc, carrierPha, carrierRef);
        }

        /// <summary>
        /// A null node yields a default NumberESD instead of throwing. Otherwise the node's ESD is
        /// recalculated first, because node.ESD is read right after and would otherwise reflect an
        /// earlier calculation.
        /// </summary>
        public static NumberESD GetNumberESD(Node? node, string format, CarrierToCalcule carrierCalc, CarrierPhase carrierPha = null, CarrierReflection carrierRef = null)
        {
            if (node == null)
            {
                return new NumberESD();
            }

            node.CalculeESD(carrierCalc, carrierRef);

            return new NumberESD(node.GetValue(carrierCalc, carrierRef),
                                 node.ESD,
                                 format, node.GetNodeString());
        }

        /// <summary>
        /// The output length is array.Count. For an internal array all values come at once from one
        /// GetValue call and are wrapped without ESD or node text; otherwise each node is evaluated
        /// on its own like GetNumberESD, always with format "G9". For example, a non-internal array
        /// of 3 nodes gives three NumberESD values, each with its own ESD.
        /// </summary>
        public static NumberESD[] GetArrayNumberESD(ArrayDecimal array, CarrierToCalcule carrierCalc, CarrierPhase carrierPha = null, CarrierReflection carrierRef = null)
        {
            var arrays = new NumberESD[array.Count];

            if (array.IsArrayInternal)
            {
                var vec = array.GetValue(carrierCalc, carrierRef);
                for (int i = 0; i < vec.Length; i++)
                {
                    arrays[i] = new NumberESD(vec[i], "G9");
                }
            }
            else
            {
                for (int i = 0; i < array.Count; i++)
                {
                    var node = array.GetNode(i);
                    node.CalculeESD(carrierCalc, carrierRef);
                    double value = node.GetValue(carrierCalc, carrierRef);

                    arrays[i] = new NumberESD(value, node.ESD, "G9", node.GetNodeString());
                }
            }

            return arrays;
        }


        /// <summary>
        /// Walks the parameters in order, skips null ones, picks a name for each, and routes it by
        /// runtime type to one of six result lists.
        /// </summary>
        public static void GetParameters(ObjectBase objbase, ResultsObjectsGeneral resultProfObj, CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // Each counter is the next slot in its own output list and moves independently of i.
            // For example, parameters decimal, integer, decimal fill ParametersNumber slots 0 and
            // 1 and ParametersInteger slot 0.
            int indexNodePram = 0;
            int indexArrNodePram = 0;
            int indexIntPram = 0;
            int indexArrIntPram = 0;
            int indexBooP = 0;
            int indexStr = 0;

            // A null parameter collection clears every parameter list on the result and stops
            // here. An empty one leaves the lists as they were.
            var parameters = objbase.GetParameters();
            if(parameters == null)
            {
                resultProfObj.SetNullAllParameters();
                return;
            }

            // Without identifiers, a string array of the parameter count is used, so every name
            // becomes null.
            var namePar = objbase.GetIdentifierParameters() ?? new string[parameters.Count];
            // In repeat mode the last identifier is a base name for every parameter beyond the
            // other identifiers.
            bool nameAsRepeat = objbase.IsLastIdentifierParametersRepeat();
            string lastName = null;
           
            if (parameters?.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    // Null parameters use no list slot and advance no counter, but i still
                    // advances, so stored source indices can have gaps.
                    if (parameters[i].IsNull)
                    {
                        continue;
                    }

                    string name;
                    // Without repeat, identifiers map one to one by index. With repeat, all
                    // identifiers but the last map directly. For example, with identifiers a, b, c
                    // in repeat mode, i=0 gives a and i=1 gives b. Index 2 and later take derived
                    // names.
                    if ((nameAsRepeat == false &&  i < namePar.Length) || // old
                        (nameAsRepeat && (i < namePar.Length-1))) // new
                    {
                        name = namePar[i];
                    }
                    else
                    {
                        if (nameAsRepeat == false)
                        {
                            // Without repeat, a parameter past the end of the identifiers is an
                            // error.
                            throw new IndexOutOfRangeException("IdentifiersParm index out of range.");
                        }

                        // Each derived name is built from the previous derived name, starting from
                        // the last identifier, so the names form a chain. With a, b, c, index 2
                        // derives from c and index 3 derives from the name given to index 2.
                        name = lastName = pelreniaTextServices.AddIndexToIdentifier(lastName ?? namePar[namePar.Length - 1]);
                    }

                    if (parameters[i] is PropertyDecimal)
                    {
                        // NumberESD
                        var node = parameters[i].ValueDecimal;
                        if (resultProfObj.ParametersNumber == null)
                        {
                            resultProfObj.ParametersNumber = [];
                        }

                        // Count - 1 < index means the slot does not exist yet. For example, with 2
                        // entries, index 2 appends and index 1 overwrites.
                        if (resultProfObj.ParametersNumber.Count - 1 < indexNodePram)
                        {
                            // The tuple stores the source position i, not the per-kind index, so
                            // consumers can map back to the original parameter.
                            resultProfObj.ParametersNumber.Add((i, name, GetterResultsObjectsMethods.GetNumberESD(node, "G9", carrierCalc, carrierPha, carrierRef)));
                        }
                        else
                        {
                            resultProfObj.ParametersNumber[indexNodePram] = (i, name, GetterResultsObjectsMethods.GetNumberESD(node, "G9", carrierCalc, carrierPha, carrierRef));
                        }
                        indexNodePram++;
                    }
                    else if (parameters[i] is PropertyArrayDecimal)
                    {
                        // NumberESD[]
                        var arrayNode = parameters[i].ValueArrayFloat;
                        if (resultProfObj.ParametersArrayNumber == null)
                        {
                            resultProfObj.ParametersArrayNumber = new();
                        }

                        if (resultProfObj.ParametersArrayNumber.Count - 1 < indexArrNodePram)
                        {
                            resultProfObj.ParametersArrayNumber.Add((i, name, GetterResultsObjectsMethods.GetArrayNumberESD(arrayNode, carrierCalc, carrierPha, carrierRef)));
                        }
                        else
                        {
                            resultProfObj.ParametersArrayNumber[indexArrNodePram] = (i, name, GetterResultsObjectsMethods.GetArrayNumberESD(arrayNode, carrierCalc, carrierPha, carrierRef));
                        }
                        indexArrNodePram++;
                    }
                    else if (parameters[i] is PropertyInteger)
                    {
                        // Int
                        if (resultProfObj.ParametersInteger == null)
                        {
                            resultProfObj.ParametersInteger = [];
                        }

                        if (resultProfObj.ParametersInteger.Count - 1 < indexIntPram)
                        {
                            resultProfObj.ParametersInteger.Add((i, name, parameters[i].ValueInteger));
                        }
                        else
                        {
                            resultProfObj.ParametersInteger[indexIntPram] = (i, name, parameters[i].ValueInteger);
                        }
                        indexIntPram++;
                    }
                    else if (parameters[i] is PropertyArrayInteger)
                    {
                        // Int[]
                        var arrayI = parameters[i].ValueArrayInteger;
                        if (resultProfObj.ParametersArrayInteger == null)
                        {
                            resultProfObj.ParametersArrayInteger = [];
                        }

                        if (resultProfObj.ParametersArrayInteger.Count - 1 < indexArrIntPram)
                        {
                            // The integer array is read through GetValue each time, so the entry
                            // holds the values current at this call.
                            resultProfObj.ParametersArrayInteger.Add((i, name, arrayI.GetValue()));
                        }
                        else
                        {
                            resultProfObj.ParametersArrayInteger[indexArrIntPram] = (i, name, arrayI.GetValue());
                        }
                        indexArrIntPram++;
                    }
                    else if (parameters[i] is PropertyBoolean)
                    {
                        // Bool
                        if (resultProfObj.ParametersBoolean == null)
                        {
                            resultProfObj.ParametersBoolean = [];
                        }

                        if (resultProfObj.ParametersBoolean.Count - 1 < indexBooP)
                        {
                            resultProfObj.ParametersBoolean.Add((i, name, parameters[i].ValueBoolean));
                        }
                        else
                        {
                            resultProfObj.ParametersBoolean[indexBooP] = (i, name, parameters[i].ValueBoolean);
                        }
                        indexBooP++;
                    }
                    else // Others
                    {
                        // Any other parameter type is stored as its ToString text.
                        string valueString = string.Empty;
                        valueString = parameters[i].ToString();
                        
                        if (resultProfObj.ParametersOthers == null)
                        {
                            resultProfObj.ParametersOthers = [];
                        }

                        if (resultProfObj.ParametersOthers.Count - 1 < indexStr)
                        {
                            resultProfObj.ParametersOthers.Add((i, name, valueString));
                        }
                        else
                        {
                            resultProfObj.ParametersOthers[indexStr] = (i, name, valueString);
                        }
                        indexStr++;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors GetParameters for properties, with two differences: names come only from a
        /// one-to-one identifier array with no repeat mode, and the stored tuples carry no source
        /// index. Enumerator values are turned into their names.
        /// </summary>
        public static void GetProperties(ObjectBase objbase, ResultsObjectsGeneral resultProfObj, CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            int indexNodePropr = 0;
            int indexArrNodePropr = 0;
            int indexIntPropr = 0;
            int indexArrIntPropr = 0;
            int indexBooP = 0;
            int indexStr = 0;

            // A null property array clears every property list on the result and stops here.
            var properties = objbase.GetProperties();
            if(properties == null)
            {
                resultProfObj.SetNullAllProperties();
                return;
            }
            // Without identifiers, a string array of the property count is used, so all names are
            // null.
            var nameProp = objbase.GetIdentifierProperties();
            if (nameProp == null)
            {
                nameProp = new string[properties.Length];
            }

            if (properties != null && properties.Length != 0)
            {
                for (int i = 0; i < properties.Length; i++)
                {
                    // Null properties are skipped without using a slot, so the per-kind counters
                    // count only non-null entries.
                    if (properties[i].IsNull) 
                    {
                        continue;
                    }

                    if (properties[i] is PropertyDecimal)
                    {
                        // NumberESD
                        var node = properties[i].ValueDecimal;
                        if (resultProfObj.PropertiesNumber == null)
                        {
                            resultProfObj.PropertiesNumber = [];
                        }

                        if (resultProfObj.PropertiesNumber.Count - 1 < indexNodePropr)
                        {
                            // The name is read by the same index i as the property, so the
                            // identifier array must be at least as long as the property array.
                            resultProfObj.PropertiesNumber.Add((nameProp[i], GetterResultsObjectsMethods.GetNumberESD(node, "G9", carrierCalc, carrierPha, carrierRef)));
                        }
                        else
                        {
                            resultProfObj.PropertiesNumber[indexNodePropr] = (nameProp[i], GetterResultsObjectsMethods.GetNumberESD(node, "G9", carrierCalc, carrierPha, carrierRef));
                        }
                        indexNodePropr++;
                    }
                    else if (properties[i] is PropertyArrayDecimal)
                    {
                        // NumberESD[]
                        var arrayNode = properties[i].ValueArrayFloat;
                        if (resultProfObj.PropertiesArrayNumber == null)
                        {
                            resultProfObj.PropertiesArrayNumber = [];
                        }

                        if (resultProfObj.PropertiesArrayNumber.Count - 1 < indexArrNodePropr)
                        {
                            resultProfObj.PropertiesArrayNumber.Add((nameProp[i], 
                                                                     GetterResultsObjectsMethods.GetArrayNumberESD(arrayNode, carrierCalc, carrierPha, carrierRef)));
                        }
                        else
                        {
                            resultProfObj.PropertiesArrayNumber[indexArrNodePropr] = (nameProp[i], 
                                                                                      GetterResultsObjectsMethods.GetArrayNumberESD(arrayNode, carrierCalc, carrierPha, carrierRef));
                        }
                        indexArrNodePropr++;
                    }
                    else if (properties[i] is PropertyInteger)
                    {
                        // Int
                        if (resultProfObj.PropertiesInteger == null)
                        {
                            resultProfObj.PropertiesInteger = [];
                        }

                        if (resultProfObj.PropertiesInteger.Count - 1 < indexIntPropr)
                        {
                            resultProfObj.PropertiesInteger.Add((nameProp[i], properties[i].ValueInteger));
                        }
                        else
                        {
                            resultProfObj.PropertiesInteger[indexIntPropr] = (nameProp[i], properties[i].ValueInteger);
                        }
                        indexIntPropr++;
                    }
                    else if (properties[i] is PropertyArrayInteger)
                    {
                        // Int[]
                        var arrayI = properties[i].ValueArrayInteger;
                        if (resultProfObj.PropertiesArrayInteger == null)
                        {
                            resultProfObj.PropertiesArrayInteger = [];
                        }

                        if (resultProfObj.PropertiesArrayInteger.Count - 1 < indexArrIntPropr)
                        {
                            resultProfObj.PropertiesArrayInteger.Add((nameProp[i], arrayI.GetValue()));
                        }
                        else
                        {
                            resultProfObj.PropertiesArrayInteger[indexArrIntPropr] = (nameProp[i], arrayI.GetValue());
                        }
                        indexArrIntPropr++;
                    }
                    else if (properties[i] is PropertyBoolean)
                    {
                        // Bool
                        if (resultProfObj.PropertiesBoolean == null)
                        {
                            resultProfObj.PropertiesBoolean = [];
                        }

                        if (resultProfObj.PropertiesBoolean.Count - 1 < indexBooP)
                        {
                            resultProfObj.PropertiesBoolean.Add((nameProp[i], properties[i].ValueBoolean));
                        }
                        else
                        {
                            resultProfObj.PropertiesBoolean[indexBooP] = (nameProp[i], properties[i].ValueBoolean);
                        }
                        indexBooP++;
                    }
                    else if (properties[i].IsNull == false)
                    {
                        // Others
                        string valueString = string.Empty;
                        // Enumerator properties are stored by their enumerator name. All other
                        // remaining kinds use their ValueString.
                        if (properties[i] is PropertyEnumerator)
                        {
                            valueString = Enumerators.EnumeratorPropertyExtensions.Name(properties[i].ValueEnumerator);
                        }
                        else
                        {
                            valueString = properties[i].ValueString;
                        }

                        if (resultProfObj.PropertiesOthers == null)
                        {
                            resultProfObj.PropertiesOthers = [];
                        }

                        if (resultProfObj.PropertiesOthers.Count - 1 < indexStr)
                        {
                            resultProfObj.PropertiesOthers.Add((nameProp[i], valueString));
                        }
                        else
                        {
                            resultProfObj.PropertiesOthers[indexStr] = (nameProp[i], valueString);
                        }
                        indexStr++;
                    }
                }
            }
        }


        /// <summary>
        /// Rebuilds resultList from scratch: a null list throws before anything is cleared, and
        /// each object gets a new ResultsObjectsGeneral. Results are added in enumeration order, so
        /// the list positions match the sequence.
        /// </summary>
        public static void GetPropertyList<T>(IEnumerable<T> propertyList, ICollection<ResultsObjectsGeneral> resultList, CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef) where T: ObjectBase
        {
            if(resultList == null)
            {
                throw new ArgumentNullException(nameof(resultList));
            }
            resultList.Clear();

            foreach (T propertyObject in propertyList)
            {
                ResultsObjectsGeneral resultProfObj = new();

                GetResults(propertyObject, resultProfObj, carrierCalc, carrierPha, carrierRef);

                resultList.Add(resultProfObj);
            }
        }

    }
}
