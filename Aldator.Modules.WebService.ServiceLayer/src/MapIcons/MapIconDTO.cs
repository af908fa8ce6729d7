/*
 * Carries an icon's name and file type as a plain data object with no behaviour of its own.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.MapIcons;

namespace Aldator.Modules.WebService.ServiceLayer.MapIcons
{
 public class MapIconDTO
  {
    /// <summary>
    /// Nullable and null until set, so code reading it must handle a missing name.
    /// </summary>
    public string? IconName { get; set; }

    /// <summary>
    /// Stored as given without any check, so any IconFileType value can be assigned.
    /// </summary>
    public IconFileType FileType { get; set; }
  }
}
