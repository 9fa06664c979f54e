namespace Pelrenia.Objects.Data {
    /// <summary>
    /// Um conjunto de pontos observados e calculados que entra no ajuste de <see cref="Calculation"/>
    /// (<see cref="DataXYE"/> e o bloco de restrições).
    /// </summary>
    public interface ICalculeYc {
        double[][] X { get; }
        double[][] Y { get; }
        double[][] Yc { get; }
        double[][] Yb { get; }
        double[][] W { get; }
        int NPoints { get; }
        bool XYEChanged { get; }
        void PreCalculateNode();
        void PreCalculate();
        void CalculateYc(bool isDerivate = false);
        void SaveYcBeforeOptimization();
        bool CalculeYDeriv(int varToDeriv, int indexExperimental, bool isDualSide, int localTerminalLevel);
    }
}
