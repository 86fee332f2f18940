using System;
using System.Xml.Linq;

namespace Radius.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// What a code unit's manifest tells of it.
    /// </summary>
    public class CDUInfo
    {
        #region Static Methods

        /// <summary>
        /// Throws where the file is no XML or its TypeId is missing or no GUID.
        /// </summary>
        public static CDUInfo FromFile(string path)
        {
            var element = XElement.Load(path);
            return new CDUInfo(Guid.Parse(RepositoryInfo.Read(element, "TypeId")), (string)element.Element("ExportFileName"));
        }
        #endregion // Static Methods


        #region Instance Methods

        CDUInfo(Guid typeId, string exportFileName)
        {
            TypeId = typeId;
            ExportFileName = exportFileName;
        }

        public Guid TypeId { get; }
        public string ExportFileName { get; }
        #endregion // Instance Methods
    }
}
