using System;
using System.Collections.Generic;

namespace Pelrenia.Math.Nodes
{
    //UisoDebye(debyeTemperature, temperature)
    //It is a Node with exactly two parameters
    //Once bind to a DebyeAtom, the GetValue function return the Debye Uiso of the Atom
    //The first value of the UisoDebye is the DebyeTempeture (in Kelvin)
    //The second value of the UisoDebye is the temperature (in Kelvin)

    public sealed class UisoDebyeNode : NodeList
    {
        public UisoDebyeNode(string parFunc, in int parline, INodeRuntime pools) : base(parFunc, in parline, pools) { }

        protected override void verifyCondictionsProcess()
        {
            //Should have two parameters
            if (Nodes.Count != 2)
                RaiseGlobal(Line, 2430, "UisoDebye",
                            "Function UisoDebye must have 2 decimal parameters: the Debye temperature and the temperature, both in K");
        }

        public IDebyeAtom Atom { get; private set; }
        public bool IsBound => Atom != null;

        /// <summary>
        /// Binding replaces any atom already bound. After Unbind, GetValue raises 1113.
        /// </summary>
        public void Bind(IDebyeAtom atom) { Atom = atom; }

        public void Unbind() { Atom = null; }

        // First operand: the Debye temperature node (in K).
        public Node DebyeTemperatureNode
        {
            get
            {
                if (Nodes.Count != 2) return null;
                return Nodes[0];
            }
        }

        // The referenced Variable of the Debye-temperature operand, or null when it is not
        // a plain referenced variable (constant or expression).
        public Variable DebyeTemperatureVariable()
        {
            Node n = DebyeTemperatureNode;
            // Only the exact Node type and Parenthesis are unwrapped through NodeUni. Any other
            // subclass stops the walk.
            while (n != null && (n.GetType() == typeof(Node) || n is Parenthesis))
                n = n.NodeUni;
            // A constant or an expression ends on a non-VariableAlias node, so the result is null.
            return (n as VariableAlias)?.ReferencedVariable();
        }

        public override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // GetValue can still run after the parameter count error, so it returns NaN here
            // instead of indexing Nodes.
            if (Nodes.Count != 2)
                return double.NaN;
                //Already raised in the verifyCondictionsProcess()

            //UisoDebye only makes sense inside the Uiso of an atom : it requires the bound Debye-atom.
            //Elsewhere there is no atomic mass to read
            if (Atom == null)
            {
                RaiseGlobal(Line, 1113, "UisoDebye",
                    "UisoDebye can only be used in the Uiso of an atom or Site");
                return double.NaN;
            }

            double debyeTemperature = Nodes[0].GetValue(carrierCalc, carrierRef, carrierAlias);
            double temperature = Nodes[1].GetValue(carrierCalc, carrierRef, carrierAlias);

            //NaN operand : the error is already raised on that operand
            if (double.IsNaN(debyeTemperature) || double.IsNaN(temperature))
                return double.NaN;

            //0 or negative temperature : no valid thermal amplitude
            if (debyeTemperature <= 0d || temperature <= 0d)
            {
                RaiseNode(terminalLevel, Line, 2220, "UisoDebye",
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "The Debye temperature and the temperature of UisoDebye must be positive (K). Current values: {0:G6} and {1:G6}",
                    debyeTemperature, temperature));
                return double.NaN;
            }

            // DebyeU takes the temperature first and the Debye temperature second, the reverse of
            // the order of the operands.
            double uiso = Atom.DebyeU(temperature, debyeTemperature, carrierCalc);
            if (double.IsNaN(uiso))
                RaiseNode(terminalLevel, Line, 2210, "UisoDebye",
                    "UisoDebye returns NaN: the atom has no atomic mass, or the fractions of the Site sum to zero");

            return uiso;
        }

        // PreCalculeNode of the UisoDebye operands, then of the mass roots of the bound atom.
        public override void PreCalculeNode()
        {
            // Operands are prepared before the mass roots of the bound atom. A node bound later
            // does not prepare those roots until it runs again.
            for (int i = 0; i < Nodes.Count; i++)
                Nodes[i].PreCalculeNode();

            if (Atom != null)
                foreach (Node massRootNode in Atom.MassRootNodes())
                    massRootNode.PreCalculeNode();

            // Never keep a value cached from a previous Node
            _value = double.NaN;
        }

        // The value of the UisoDebye Node depends on the mass expressions of the bound atom :
        // the variables of those expressions must be registered in VariablesDependent
        public override void ProcessDependence()
        {
            base.ProcessDependence();

            // The base dependencies are kept even when cancelled. Only the mass roots are skipped.
            if (Atom == null || pools.IsCancel) return;

            foreach (Node massRootNode in Atom.MassRootNodes())
            {
                massRootNode.ProcessDependence();
                if (massRootNode.VariablesDependent != null)
                    foreach (Variable variable in massRootNode.VariablesDependent)
                    {
                        // Contains keeps each variable once, even when several mass roots share
                        // it.
                        if (!VariablesDependent.Contains(variable))
                            VariablesDependent.Add(variable);
                    }
            }
        }

        // The value of the UisoDebye Node comes from the atomic mass of the bound atom : the
        // nodes with ESD of its mass expressions must therefore be taken into account.
        internal override void GetNodeWithESD(Queue<Node> nodesWithESD)
        {
            base.GetNodeWithESD(nodesWithESD);

            // Without a bound atom, only the operands contribute nodes with ESD.
            if (Atom == null) return;

            foreach (Node massRootNode in Atom.MassRootNodes())
                massRootNode.GetNodeWithESD(nodesWithESD);
        }
    }
}
