/*
 * A value-type record of one variable declaration: identifier, value or equation, ESD text, refine
 * flags, restraint pairs, source line and index. The copy constructor swaps in a new value and
 * gives the copy its own restraint lists. The IEqualityComparer members match records by
 * identifier and a few contents, and ToString rebuilds the declaration text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelrenia.Math.Nodes;

namespace Pelrenia
{
    /// <summary>
    /// Struct Fields variables.
    /// </summary>
    public struct VariableFields : IEqualityComparer
    { 
        public INodeRuntime? Pools { get; private set; }
        /// <summary>
        /// Identification variable
        /// </summary>
        public string Identifier;
        /// <summary>
        /// Value equal variable
        /// </summary>
        public string? Value;
        public string? Equation;
        public string? ESD;
        public string? ESDFactor;
        public bool HasESD;
        /// <summary>
        /// To refine variable
        /// </summary>
        public bool Refine;
        public bool OneByOneFit;
        /// <summary>
        /// Limitations of variable, leveraging in minimizer function
        /// </summary>
        public List<string>? RestType;
        /// <summary>
        /// Limitations of variable Value, leveraging in minimizer function
        /// </summary>
        public List<string>? RestValue;
        public int Line;
        /// <summary>
        /// Index of variable
        /// </summary>
        public int Index;
        public int Length;

        /// <summary>
        /// All fields are copied except Value, which is replaced, and OneByOneFit, which is reset
        /// to false. RestType and RestValue are filled into new lists in parallel, so RestValue
        /// must hold at least as many entries as RestType.
        /// </summary>
        public VariableFields(VariableFields fields, string value)
        {
            OneByOneFit = false;
            Identifier = fields.Identifier;
            Value = value;
            Refine = fields.Refine;
            Equation = fields.Equation;
            ESD = fields.ESD;
            ESDFactor = fields.ESDFactor;
            HasESD = fields.HasESD;
            Index = fields.Index;
            Length = fields.Length;
            Pools = fields.Pools;
            if (fields.RestType != null && fields.RestType.Count > 0)
            {
                RestType = [];
                RestValue = [];
                for (int i = 0; i < fields.RestType.Count; i++)
                {
                    RestType.Add(fields.RestType[i]);
                    RestValue.Add(fields.RestValue[i]);
                }
            }
            else
            {
                RestType = null;
                RestValue = null;
            }
            Line = fields.Line;
        }

        public VariableFields(string identifier, string? value, string? equation, string? eSD, bool hasESD, bool refine, bool onebyone, List<string>? restType, List<string>? restValue, int line, int index, int length, INodeRuntime pools)
        {
            Identifier = identifier;
            Value = value;
            Equation = equation;
            ESD = eSD;
            ESDFactor = null;
            HasESD = hasESD;
            Refine = refine;
            OneByOneFit = onebyone;
            RestType = restType;
            RestValue = restValue;
            Line = line;
            Index = index;
            Length = length;
            Pools = pools;
        }

        /// <summary>
        /// Both objects are cast to VariableFields, so each must be one. Identifiers must match,
        /// and the contents count as different only when both Value and Equation differ. ESD
        /// fields, Line and Index are not compared.
        /// </summary>
        public bool Equals(object? x, object? y)
        {
            // Compare their values
            if(((VariableFields)x).Identifier != ((VariableFields)y).Identifier)
                return false;
            
            // Contents
            if(((VariableFields)x).Value != ((VariableFields)y).Value && ((VariableFields)x).Equation != ((VariableFields)y).Equation)
                return false;
            if(((VariableFields)x).Refine != ((VariableFields)y).Refine)
                return false;
            if(((VariableFields)x).RestValue?.Count != ((VariableFields)y).RestType?.Count)
                return false;

            return true;
        }

        /// <summary>
        /// The hash uses only the identifier, which Equals also requires to match, so records that
        /// are equal hash the same.
        /// </summary>
        public int GetHashCode(object obj)
        {
            if (obj is VariableFields fields)
                return fields.Identifier?.GetHashCode() ?? 0;
            return obj?.GetHashCode() ?? 0;
        }

        override public string ToString()
        {
            // An identifier starting with '$' renders as "@" followed by the value, for example
            // "$a" with value "x" gives "@x". An empty identifier makes the index throw.
            if (Identifier[0] == '$')
                return "@" + Value;

            string output = String.Empty;
            output += Identifier + " = ";
            // Value takes precedence over Equation. Each restraint is then appended as type and
            // value: "a", "1.5" and the pair ("t", "0") give "a = 1.5 t 0".
            if (!String.IsNullOrWhiteSpace(this.Value))
                output += Value;
            else
                output += Equation;
            for (int i = 0; i < RestType?.Count; i++)
                output += " " + RestType[i] + " " + RestValue?[i];

            return output;
        }
    }
}
