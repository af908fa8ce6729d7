/*
 * Carries one digital twin out of the service layer as plain data: its name, its free-text
 * description and the names of the object models linked to it. It holds no tracked database
 * entities. DigitalTwinMetadataService fills it from an entity and copies the model names into a
 * new list. The long Description attributes are text published with the type for tool clients to
 * read. DataContract and DataMember fix the member names used by data-contract serialization,
 * which is the only place these names differ from the property names.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata
{
    // ===========================================================================
    #region DigitalTwinMetadataDTO
    [Description("AldaTor Digital Twins are used to build applications that simultaneously track telemetry from many thousands " +
        "or even millions of data sources in real time to identify issues and opportunities and provide highly targeted feedback. " +
        "Time-driven simulations with large numbers of interacting entities can also be run.The goal of AldaTor Digital Twins is " +
        "to allow application developers to easily construct a digital twin of a large live system with thousands or even millions " +
        "of components for real-time analytics or simulation. Examples of live systems include IoT, vehicle fleets, rail networks, " +
        "power grids, ports, logistics networks, security systems, data center and telecommunication infrastructures, manufacturing, " +
        "disaster response scenarios, military deployments, and many more. All of these examples have large numbers of devices or " +
        "other data sources that generate telemetry streams that need to be analyzed in real time or modeled in simulation." +
        "AldaTor’s software APIs enable developers to create digital twin object models which embody application-specific " +
        "algorithms and state information. These models describe either real-time analytics or simulation behaviors for " +
        "entities of interest. A digital twin of a live system typically uses multiple digital twin object models " +
        "(often just called digital twin models), one for each type of device or data source. Once deployed to the " +
        "AldaTor Digital Twins™ in-memory computing platform, they provide the blueprint for creating digital twin objects " +
        "(also called instances) that track the state of specific entities within a live or simulated system. " +
        "These objects together comprise the “digital twin” of a physical system.\r\n\r\n" +
        "Applications typically define multiple models to represent different types of entities within the digital twin. " +
        "For example, a digital twin of a data center might define separate models for routers, switches, and servers. " +
        "These models provide the templates for creating digital twin objects for all of the actual devices within the data center. " +
        "When performing real-time analytics, each object receives telemetry from its corresponding real-world device and maintains state information about the device.")]
    [DataContract]
    public class DigitalTwinMetadataDTO
    {
        // Copied from the entity's DigitalTwinName. Within one deployment it is unique, because
        // the service rejects duplicate names on add and rename.
        [Description("This is the name of the Digital Twin.")]
        [DataMember(Name = "digitalTwinName")]
        public string? DigitalTwinName { get; set; }

        // Whatever text was last stored. An update always replaces it, and a twin created while
        // linking a model starts with an empty string.
        [Description("This field should provide as much information as possible about what the digital twin represents, " +
            "what object models it consists of along with their respective relationships.")]
        [DataMember(Name = "description")]
        public string? Description { get; set; }

        // Serialized under the key modelNames, not objectModels, so clients must read that key. It
        // starts as an empty list, so a DTO built without models never holds null.
        [Description("This is the list of object models that this digital twin consists of. Individual MCP tool calls can be made to describe " +
            "each object model in details. This is just the list of their names.")]
        [DataMember(Name = "modelNames")]
        public List<string> ObjectModels { get; set; } = new();
    }
    #endregion
    // ===========================================================================
}
