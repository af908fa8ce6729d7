/*
 * Lists three icon file formats, png, gif and svg, numbered 0 to 2.
 */
namespace Aldator.Modules.WebService.ServiceLayer.MapIcons;

public enum IconFileType
{
    png,
    gif,
    svg
}
