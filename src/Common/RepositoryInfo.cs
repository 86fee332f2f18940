/*
 * Describes a repository: an id, three settings whose enums each hold a single value, a name and a
 * description. Save appends one child element per property, writing the GUID and the enum names as
 * text. Load reads them back through Read, so a saved element loads into equal values. Read is
 * internal and also serves CDUInfo's manifest parsing.
 */
using System;
using System.Xml.Linq;

namespace Radius.SiriusCAD.Cloud.Common
{
    public enum BehaviorFlags
    {
        None
    }

    public enum RepositoryLocation
    {
        Private
    }

    public enum ReposInterface
    {
        Restricted
    }

    /// <summary>
    /// The description of a repository, kept as one child element per property.
    /// </summary>
    public class RepositoryInfo
    {
        #region Instance Methods

        public RepositoryInfo(Guid id, BehaviorFlags flags, RepositoryLocation location, ReposInterface reposInterface, string name, string description)
        {
            Id = id;
            Flags = flags;
            Location = location;
            Interface = reposInterface;
            Name = name;
            Description = description;
        }

        public Guid Id { get; }
        public BehaviorFlags Flags { get; }
        public RepositoryLocation Location { get; }
        public ReposInterface Interface { get; }
        public string Name { get; }
        public string Description { get; }

        /// <summary>
        /// Save only appends, so calling it twice on one element leaves duplicate children, and
        /// Read will then see only the first of each.
        /// </summary>
        public void Save(XElement element)
        {
            element.Add(new XElement("Id", Id),
                new XElement("Flags", Flags),
                new XElement("Location", Location),
                new XElement("Interface", Interface),
                new XElement("Name", Name),
                new XElement("Description", Description));
        }
        #endregion // Instance Methods


        #region Static Methods

        /// <summary>
        /// Throws where an element is missing or its value does not parse.
        /// </summary>
        public static RepositoryInfo Load(XElement element)
        {
            // Enum.Parse is case-sensitive here and also accepts numeric text, so "0" loads like
            // None.
            return new RepositoryInfo(Guid.Parse(Read(element, "Id")),
                Enum.Parse<BehaviorFlags>(Read(element, "Flags")),
                Enum.Parse<RepositoryLocation>(Read(element, "Location")),
                Enum.Parse<ReposInterface>(Read(element, "Interface")),
                Read(element, "Name"),
                Read(element, "Description"));
        }

        /// <summary>
        /// Only a missing child throws; an empty one returns an empty string. For example,
        /// &lt;Name/&gt; gives "", while having no Name element throws a FormatException naming
        /// Name and the parent.
        /// </summary>
        internal static string Read(XElement element, string name)
        {
            var child = element.Element(name);
            if (child == null)
                throw new FormatException(string.Format("Element '{0}' is missing from '{1}'.", name, element.Name));
            return child.Value;
        }
        #endregion // Static Methods
    }
}
