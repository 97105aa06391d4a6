// Stand-in for the DevExpress UI library (no package registry serves it), built on Windows Forms.
// Registering a skin reads its embedded data and keeps it by name; no skin renderer is rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DevExpress.Skins
{
    public class SkinManager
    {
        public static readonly SkinManager Default = new SkinManager();

        /// <summary>
        /// The registered skins by name.
        /// </summary>
        public readonly Dictionary<string, DevExpress.Skins.Info.SkinBlobXmlCreator> Skins = new Dictionary<string, DevExpress.Skins.Info.SkinBlobXmlCreator>();

        public void RegisterSkin(DevExpress.Skins.Info.SkinBlobXmlCreator creator)
        {
            creator.LoadData();
            Skins[creator.SkinName] = creator;
        }
    }
}

namespace DevExpress.Skins.Info
{
    /// <summary>
    /// A skin whose data lies in an assembly's embedded resources named resourcePrefix + skinName + ...
    /// </summary>
    public class SkinBlobXmlCreator
    {
        private readonly string resourcePrefix;
        private readonly Assembly assembly;

        public SkinBlobXmlCreator(string skinName, string resourcePrefix, Assembly assembly, object extraData)
        {
            SkinName = skinName;
            this.resourcePrefix = resourcePrefix;
            this.assembly = assembly;
            Data = new Dictionary<string, byte[]>();
        }

        public string SkinName { get; private set; }

        /// <summary>
        /// The skin's resources by name, filled when the skin is registered.
        /// </summary>
        public Dictionary<string, byte[]> Data { get; private set; }

        internal void LoadData()
        {
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(resourcePrefix + SkinName)) continue;
                using (Stream stream = assembly.GetManifestResourceStream(name))
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    Data[name] = copy.ToArray();
                }
            }
            if (Data.Count == 0)
                throw new InvalidOperationException("No skin data for " + SkinName + " under " + resourcePrefix + " in " + assembly.GetName().Name);
        }
    }
}
