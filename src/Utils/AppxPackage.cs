using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
namespace Core.Utils
{
    /// <summary>
    /// The Store package that a process runs from, read from its AppxManifest.xml.
    /// </summary>
    public class AppxPackage
    {
        public string FullName { get; set; }
        public string Name { get; set; }
        public string ApplicationUserModelId { get; set; }
        public string Path { get; set; }
        public string DisplayName { get; set; }
        public string Logo { get; set; }
        public List<AppxApp> Apps { get; set; } = new List<AppxApp>();

        /// <summary>
        /// Returns null when the process runs from no package or cannot be opened.
        /// </summary>
        public static AppxPackage FromProcess(int processId)
        {
            var hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (hProcess == IntPtr.Zero) return null;
            try
            {
                var fullName = ReadString((ref uint length, StringBuilder text) => NativeMethods.GetPackageFullName(hProcess, ref length, text));
                if (fullName == null) return null;

                var package = new AppxPackage
                {
                    FullName = fullName,
                    ApplicationUserModelId = ReadString((ref uint length, StringBuilder text) =>
                        NativeMethods.GetApplicationUserModelId(hProcess, ref length, text)),
                    Path = ReadString((ref uint length, StringBuilder text) =>
                        NativeMethods.GetPackagePathByFullName(fullName, ref length, text))
                };
                if (package.Path != null) package.ReadManifest();
                return package;
            }
            finally
            {
                NativeMethods.CloseHandle(hProcess);
            }
        }

        /// <summary>
        /// Returns the text behind an "ms-resource:" string of this package, or null.
        /// </summary>
        public string LoadResourceString(string resource)
        {
            const string scheme = "ms-resource:";
            if (resource == null || !resource.StartsWith(scheme, StringComparison.Ordinal)) return null;

            // "ms-resource:Key" names the package's Resources, "ms-resource:/x/y" a path in the
            // package, and "ms-resource://..." a full resource URI.
            var key = resource.Substring(scheme.Length);
            var uri = key.StartsWith("//", StringComparison.Ordinal) ? resource
                : key.StartsWith("/", StringComparison.Ordinal) ? scheme + "//" + Name + key
                : scheme + "//" + Name + "/Resources/" + key;

            var text = new StringBuilder(1024);
            var result = NativeMethods.SHLoadIndirectString("@{" + FullName + "?" + uri + "}", text, text.Capacity, IntPtr.Zero);
            return result == NativeMethods.ERROR_SUCCESS ? text.ToString() : null;
        }

        private delegate int StringQuery(ref uint length, StringBuilder text);

        /// <summary>
        /// Asks once for the length, then for the text. Returns null on any error, such as
        /// APPMODEL_ERROR_NO_PACKAGE.
        /// </summary>
        private static string ReadString(StringQuery query)
        {
            uint length = 0;
            var result = query(ref length, null);
            if (result == NativeMethods.APPMODEL_ERROR_NO_PACKAGE || length == 0) return null;

            var text = new StringBuilder((int)length);
            return query(ref length, text) == NativeMethods.ERROR_SUCCESS ? text.ToString() : null;
        }

        private void ReadManifest()
        {
            XElement root;
            try
            {
                root = XDocument.Load(System.IO.Path.Combine(Path, "AppxManifest.xml")).Root;
            }
            catch (Exception)
            {
                return;
            }

            // The manifest's namespaces differ between versions, so elements are matched by local name.
            Name = Child(root, "Identity")?.Attribute("Name")?.Value;
            DisplayName = Child(Child(root, "Properties"), "DisplayName")?.Value;
            Logo = Child(Child(root, "Properties"), "Logo")?.Value;
            Apps = root.Descendants().Where(element => element.Name.LocalName == "Application")
                .Select(app => new AppxApp
                {
                    DisplayName = app.Descendants().FirstOrDefault(element => element.Name.LocalName == "VisualElements")
                        ?.Attribute("DisplayName")?.Value
                })
                .ToList();
        }

        private static XElement Child(XElement parent, string localName)
            => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);
    }
}
