using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Permissions;

namespace DataProvider {
    internal sealed class ResourceLicenseContext : LicenseContext {
        /// <summary>
        /// Maps assembly-qualified type names to license key strings; it stays null until the first
        /// lookup completes.
        /// </summary>
        internal Hashtable LicenseTable;

        /// <summary>
        /// Returns the key stored under the type's assembly-qualified name, or null when the table
        /// has no entry for it.
        /// </summary>
        public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly) {
            Uri licFileLocation = null;
            // The whole search runs only while LicenseTable is null, so it happens at most once
            // for each context, whatever type is asked for later.
            if (LicenseTable == null) {
                if (resourceAssembly == (Assembly)null) {
                    // A relative LicenseFile setting is resolved under the application base folder
                    // to form the file's location.
                    string licFile     = AppDomain.CurrentDomain.SetupInformation.LicenseFile;
                    // Reading ApplicationBase runs under an asserted unrestricted file permission,
                    // which is reverted in finally so the assert never outlives the read.
                    FileIOPermission f = new FileIOPermission(PermissionState.Unrestricted);
                    f.Assert();
                    string appBase;
                    try {
                        appBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    } finally {
                        FileIOPermission.RevertAssert();
                    }
                    if (licFile != null && appBase != null) {
                        licFileLocation = new Uri(new Uri(appBase), licFile);
                    }
                }
                // Assembly resources are searched only when no license file location was found.
                if (licFileLocation == (Uri)null && resourceAssembly == (Assembly)null) {
                    resourceAssembly = Assembly.GetEntryAssembly();
                    if (resourceAssembly == (Assembly)null) {
                        Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                        for (int i = 0; i < loadedAssemblies.Length; i++) {
                            Assembly currentAssembly = loadedAssemblies[i];
                            // Dynamic assemblies built with AssemblyBuilder are skipped, because
                            // they have no code base file to name the resource after.
                            if (!(currentAssembly is AssemblyBuilder)) {
                                // The resource name is the assembly's file name plus ".licenses",
                                // so App.exe gives App.exe.licenses; the upper-cased file name,
                                // APP.EXE, is the tag that the table must carry.
                                string str = new Uri(currentAssembly.EscapedCodeBase, true).LocalPath;
                                str = new FileInfo(str).Name;
                                Stream stream = currentAssembly.GetManifestResourceStream(str + ".licenses");
                                if (stream == null) {
                                    // When the exact name is missing, this falls back to a
                                    // case-insensitive match over the assembly's manifest resource
                                    // names.
                                    stream = FindManifestResource(currentAssembly, str + ".licenses");
                                }
                                if (stream != null) {
                                    LoadLicenseTable(stream, str.ToUpper(CultureInfo.InvariantCulture), this);
                                    // The search stops at the first assembly that has such a
                                    // resource, even if LoadLicenseTable then rejects its table.
                                    break;
                                }
                            }
                        }
                    } else {
                        string str2 = new Uri(resourceAssembly.EscapedCodeBase, true).LocalPath;
                        str2 = new FileInfo(str2).Name;
                        string        resource  = str2 + ".licenses";
                        Stream        stream2   = resourceAssembly.GetManifestResourceStream(resource);
                        // Repeats the case-insensitive resource-name match for the entry assembly.
                        if (stream2 == null) {
                            string actualResourceName = null;
                            CompareInfo cmp = CultureInfo.InvariantCulture.CompareInfo;
                            string[] resourceNames = resourceAssembly.GetManifestResourceNames();
                            for (int i = 0; i < resourceNames.Length; i++) {
                                string name = resourceNames[i];
                                if (cmp.Compare(name, resource, CompareOptions.IgnoreCase) == 0) {
                                    actualResourceName = name;
                                    break;
                                }
                            }
                            if (actualResourceName != (string)null) {
                                stream2 = resourceAssembly.GetManifestResourceStream(actualResourceName);
                            }
                        }
                        if (stream2 != null) {
                            LoadLicenseTable(stream2, str2.ToUpper(CultureInfo.InvariantCulture), this);
                        }
                    }
                }
                // The license file is read only when no assembly table was loaded; its expected
                // tag is the file name without its extension, so app.lic gives APP.
                if ((Uri)null != licFileLocation && (Hashtable)null == LicenseTable) {
                    Stream uriStream = OpenLicenseStream(licFileLocation);
                    if (uriStream != null) {
                        string[] segments = licFileLocation.Segments;
                        string lastSegment  = segments[segments.Length - 1];
                        // A file name without a dot makes LastIndexOf return -1, and Substring
                        // then throws an ArgumentOutOfRangeException.
                        string nameWoutExt  = lastSegment.Substring(0, lastSegment.LastIndexOf("."));
                        LoadLicenseTable(uriStream, nameWoutExt.ToUpper(CultureInfo.InvariantCulture), this);
                    }
                }
                // If nothing was found or accepted, the table is left empty, so every later lookup
                // returns null without searching again.
                if (LicenseTable == null) {
                    LicenseTable = new Hashtable();
                }
            }
            return (string) LicenseTable[type.AssemblyQualifiedName];
        }

        /// <summary>
        /// Returns the stream of the first resource whose name matches ignoring case; when none
        /// matches, it tries the name as given, which can yield null.
        /// </summary>
        private Stream FindManifestResource(Assembly resourceAssembly, string resource) {
            CompareInfo cmp         = CultureInfo.InvariantCulture.CompareInfo;
            string[] resourceNames  = resourceAssembly.GetManifestResourceNames();
            for (int j = 0; j < resourceNames.Length; j++) {
                string name = resourceNames[j];
                if (cmp.Compare(name, resource, CompareOptions.IgnoreCase) == 0) {
                    resource = name;
                    break;
                }
            }
            return resourceAssembly.GetManifestResourceStream(resource);
        }

        /// <summary>
        /// Expects an object array whose first item is the tag string and whose second item is a
        /// Hashtable of keys; any other shape, or a tag not equal to assemblyName, leaves
        /// LicenseTable unchanged.
        /// </summary>
        internal void LoadLicenseTable(Stream stream, string assemblyName, ResourceLicenseContext provider) {
            IFormatter formatter = new BinaryFormatter();
            // The binder restricts what the formatter may construct to the few types a license
            // table uses.
            formatter.Binder = new LicenseTableBinder();
            // PermitOnly confines the call to the serialization permission, and Assert stops the
            // stack walk for it; both are reverted in finally, even when Deserialize throws.
            new SecurityPermission(SecurityPermissionFlag.SerializationFormatter).PermitOnly();
            new SecurityPermission(SecurityPermissionFlag.SerializationFormatter).Assert();
            object deserializedData;
            try {
                deserializedData = formatter.Deserialize(stream);
            } finally {
                CodeAccessPermission.RevertAssert();
                CodeAccessPermission.RevertPermitOnly();
            }
            if (deserializedData is object[]) {
                object[] items = (object[])deserializedData;
                // The tag comparison is exact and case-sensitive, so callers pass the upper-cased
                // name.
                if (items[0] is string && (string)items[0] == assemblyName) {
                    provider.LicenseTable = (Hashtable)items[1];
                }
            }
        }

        /// <summary>
        /// Opens the location with WebClient under an asserted unrestricted permission set; any
        /// exception is swallowed, and the method then returns null.
        /// </summary>
        private static Stream OpenLicenseStream(Uri locationHint) {
            Stream        resultStream = null;
            PermissionSet p            = new PermissionSet(PermissionState.Unrestricted);
            p.Assert();
            try {
                try {
                    resultStream = new WebClient().OpenRead(locationHint.ToString());
                } catch (Exception) {
                }
                return resultStream;
            } finally {
                CodeAccessPermission.RevertAssert();
            }
        }

        /// <summary>
        /// Returning null from BindToType lets the formatter bind the allowed types itself, while
        /// any other type name throws and ends deserialization.
        /// </summary>
        private sealed class LicenseTableBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                // Only these four type names pass, and the assembly name is not checked.
                if (typeName == "System.Collections.Hashtable" || typeName == "System.String" || typeName == "System.Object[]" || typeName == "System.Object") {
                    return null;
                }
                throw new SerializationException("Unexpected type in license data: " + typeName);
            }
        }
    }
}
