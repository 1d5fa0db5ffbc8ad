/*
 * Stand-in for SharpVectors' SvgViewbox (an SVG renderer the package registry does not serve).
 * The program only places these elements in XAML and sets their Visibility; no SVG source is
 * given anywhere, so this control draws nothing and only takes up the size it is given.
 */
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors")]

namespace SharpVectors
{
    public class SvgViewbox : Viewbox
    {
    }
}
