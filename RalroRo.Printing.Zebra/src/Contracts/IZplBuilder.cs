using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Contracts;

/// <summary>
/// Builds one complete ^XA…^XZ ZPL job from a template and one label row.
/// </summary>
public interface IZplBuilder
{
    string Build(LabelTemplate template, ILabelRow row);
}
