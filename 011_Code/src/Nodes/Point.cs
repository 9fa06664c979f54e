namespace Pelrenia
{
    public class Point
    {
        // Point of a graphic (x, y)
        public double X { get; set; }
        public double Y { get; set; }
    }
}
