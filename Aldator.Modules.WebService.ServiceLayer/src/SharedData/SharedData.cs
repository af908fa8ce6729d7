using System;
using System.Collections.Generic;

namespace Aldator.Modules.WebService.ServiceLayer.SharedData
{
    /// <summary>
    /// this class contains information on a sharedDataNamespace and metadata on the objects in that namespace.
    /// </summary>
    public class SharedDataMetadataForNamespace
    {
        public string modelName;
        public List<SharedDataObjectMetadata> sharedDataObjectMetadataList;

        public SharedDataMetadataForNamespace(string modelName, List<SharedDataObjectMetadata> sharedDataObjectMetadataList)
        {
            this.modelName = modelName;
            this.sharedDataObjectMetadataList = sharedDataObjectMetadataList;
        }
    }

    /// <summary>
    /// this class contains metadata for a shared data object.
    /// </summary>
    public class SharedDataObjectMetadata
    {
        public string objectName;
        public double sizeInKb;
        public DateTime dateCreated;
        public bool isJson;

        public SharedDataObjectMetadata(string objectName, double sizeInKb, DateTime dateCreated, bool isJson)
        {
            this.objectName = objectName;
            this.sizeInKb = sizeInKb;
            this.dateCreated = dateCreated;
            this.isJson = isJson;
        }
    }

    /// <summary>
    /// this class contains information of a shared data object and the name of the object.
    /// </summary>
    public class SharedDataObjectWithName
    {
        public string objectName;
        public byte[] objectData;
        public SharedDataObjectWithName(string objectName, byte[] objectData)
        {
            this.objectName = objectName;
            this.objectData = objectData;
        }
    }
}
