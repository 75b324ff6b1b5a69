// Stands in for the macOS host: CoreGraphics' geometry, with the members the program calls.
namespace CoreGraphics
{
  public readonly struct CGPoint
  {
    public CGPoint(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
  }

  public readonly struct CGSize
  {
    public CGSize(double width, double height) { Width = width; Height = height; }
    public double Width { get; }
    public double Height { get; }
  }

  public readonly struct CGRect
  {
    public CGRect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
  }
}
