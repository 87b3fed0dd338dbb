/*
 * Runs a WCF web service that answers GET requests with JSON, for listing, reading, writing and
 * deleting layout JSON files in one configured directory, and for rebuilding one qooxdoo
 * JavaScript class from all of them. Requests reach the nested FileService operations, which call
 * the static helpers of FileServiceListener. Each helper returns a success flag and puts a status
 * text in an out parameter, and prepareResult wraps both in a BaseResponse whose data holds the
 * serialized payload. After a successful write or delete, TryBakeQooxdoo regenerates the class
 * file. The helpers share only the directories and class name in Program.GLOBAL_CONTEXT.
 */
using System;
using System.Collections.Generic;
using Configurator;
using Newtonsoft.Json;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.Runtime.Serialization;
using System.IO;
using System.ServiceModel.Channels;
using System.Net.NetworkInformation;

namespace QooxdooLayoutService
{
    public class FileServiceListener
    {
        /// <summary>
        /// Response envelope for every operation; data carries an already serialized JSON string,
        /// so the payload reaches the client as a string nested inside the JSON response.
        /// </summary>
        [DataContract]
        public class BaseResponse
        {
            [DataMember(IsRequired = true)] public bool success;
            [DataMember(IsRequired = true)] public string status;
            /// <summary>
            /// Optional because prepareResult leaves it null when there is no payload or when
            /// serialization failed.
            /// </summary>
            [DataMember(IsRequired = false)] public string data;
        }

        // Your service contract in C# code
        [ServiceContract]
        [JavascriptCallbackBehavior(UrlParameterName = "callback")]
        public class FileService
        {
            // According to http://stackoverflow.com/a/6656998
            // this might need to be adjusted in response to potential character encoding problems.
            public static string serialize(Object _toSerialize, string jsonp = null)
            {
                // Produces compact single-line JSON through Json.NET; the jsonp argument does not
                // affect the result.
                return JsonConvert.SerializeObject(_toSerialize, Formatting.None);
            }

            /// <summary>
            /// Builds the envelope from the caller's outcome, but a serialization failure takes
            /// precedence: success becomes false and status becomes "Response preparation: " plus
            /// the exception message, replacing whatever the caller passed.
            /// </summary>
            public BaseResponse prepareResult(bool bSuccess, string strStatus, Dictionary<string, Object> dctData)
            {
                var response = new BaseResponse();
                response.success = bSuccess;
                response.status = strStatus;
                
                try
                {
                    // A null dictionary yields a null data field rather than the JSON text "null".
                    response.data = dctData == null ? null : serialize(dctData);
                }
                catch (Exception ex)
                {
                    response.data = null;
                    response.success = false;
                    response.status = "Response preparation: " + ex.Message;
                }

                return response;
            }

            /// <summary>
            /// The empty template binds this operation to the service root, so a plain GET on the
            /// base address returns this usage listing.
            /// </summary>
            [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "")]
            [OperationContract]
            public BaseResponse GetMainPage()
            {
                var dct = new Dictionary<string, Object>();
                dct.Add("GET /initservice", "Just responses. Autogenerates local file if configured.");
                dct.Add("GET /layouts", "Layout list.");
                dct.Add("GET /layouts/{name}", "If 'delete={true}' then tries to remove layout. If 'savecontent={jsonstringcontent}' then tries to write the file. Else loads content."); 

                return prepareResult(true, "No errors.", dct);
            }

            [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "initservice")]
            [OperationContract]
            public BaseResponse GetInit()
            {
                Program.Log("/initservice");

                string strStatus = "No errors.";
                bool bSuccess = true;
                var dct = new Dictionary<string, Object>();

                if (bSuccess)
                {
                    // The bake outcome goes into the payload under "qooxdoojavascriptclassresult",
                    // so the outer success stays true even when the class could not be written.
                    FileServiceListener.TryBakeQooxdoo(dct);
                }

                return prepareResult(bSuccess, strStatus, dct);
            }

            [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "layouts")]
            [OperationContract]
            public BaseResponse GetLayouts()
            {
                Program.Log("/layouts");

                string strNames = "names";
                string strReadOnly = "readonly";

                var dct = new Dictionary<string, Object>();

                string status = "?";
                Dictionary<string, bool> colNames = null;
                // GetFiles fills a fresh dictionary before it can fail, so colNames is non-null
                // here even on failure; a failure just leaves it empty or partial.
                bool bSuccess = FileServiceListener.GetFiles(out status, out colNames);
                var dctBuild = new Dictionary<string, Object>();
                
                if (colNames != null)
                {
                    foreach (var name in colNames.Keys)
                    {
                        var dctEntry = new Dictionary<string, Object>();
                        dctEntry[strReadOnly] = colNames[name];
                        // Each layout maps to an object of its own, e.g. file main.json that is
                        // writable becomes {"main":{"readonly":false}} under "names".
                        dctBuild.Add(name, dctEntry);
                    }
                }

                // The "names" key is present even when listing failed; the client then sees an
                // empty or partial map with success false.
                dct[strNames] = dctBuild;
               
                return prepareResult(bSuccess, status, dct);
            }

            // According to http://msdn.microsoft.com/en-us/library/bb675245(v=vs.90).aspx
            // using PUT and DELETE will lead to an unreliable SOP in many browsers.
            [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "layouts/{name}?delete={delete}&savecontent={jsonstringcontent}")]
            [OperationContract]
            public BaseResponse GetOrSaveOrDeleteLayout(string name, bool delete, string jsonstringcontent)
            {
                // The whole save content is logged, so large layouts produce equally long log
                // lines.
                Program.Log("/layouts/" + name + "?delete=" + delete + "&savecontent=" + jsonstringcontent);

                bool bSuccess = true;
                string status = "No errors.";
                var dct = new Dictionary<string, Object>();

                if (bSuccess)
                {
                    // Delete takes precedence over save: with delete=true any savecontent is
                    // ignored, and a missing, empty or whitespace-only savecontent means a read.
                    if (delete)
                    {
                        // Deleting a layout that does not exist still succeeds, because FileDelete
                        // only deletes when the file exists; the bake then rebuilds from the
                        // remaining files.
                        bSuccess = FileServiceListener.FileDelete(out status, name);
                        if (bSuccess)
                        {
                            FileServiceListener.TryBakeQooxdoo(dct);
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(jsonstringcontent))
                    {
                        string key = "content";
                        string value = null;
                        // On failure "content" is still added, with a null value, next to the
                        // failure status.
                        bSuccess = FileServiceListener.FileContentRead(out status, out value, name);
                        dct[key] = value;
                    }
                    else
                    {
                        // The passed text replaces the whole file; the class is rebuilt only after
                        // the write succeeded, so it includes the new content.
                        bSuccess = FileServiceListener.FileContentWrite(out status, name, jsonstringcontent);
                        if (bSuccess)
                        {
                            FileServiceListener.TryBakeQooxdoo(dct);
                        }
                    }
                }

                return prepareResult(bSuccess, status, dct);
            }

            [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "bakeclass")]
            [OperationContract]
            public BaseResponse BakeLocalQooxdooJavascriptClass()
            {
                // Unlike TryBakeQooxdoo, this operation turns the bake outcome into the response's
                // own success and status.
                Program.Log("/bakeclass");

                string strStatus = "?";
                string strPath = "?";
                int iFiles = 0;

                bool bSuccess = FileServiceListener.FileWriteJavascript(out strStatus, out strPath, out iFiles);

                string strPathTitle = "path";
                string strFilesTitle = "files";

                var dct = new Dictionary<string, Object>();
                dct[strPathTitle] = strPath;
                dct[strFilesTitle] = iFiles;

                return prepareResult(bSuccess, strStatus, dct);
            }
        }

        /// <summary>
        /// Opens the host, blocks until ENTER is pressed, then closes it; any exception during open
        /// or run is logged and the host aborted, and nothing is rethrown to the caller.
        /// </summary>
        public static void StartListening(string strListenHost, uint uiListenPort)
        {
            string strServiceAdress = "http://" + strListenHost + ":" + uiListenPort + "/init/";
            Uri adrMetadataBase = new Uri(strServiceAdress);

            Uri adrServiceAdress = new Uri("http://" + strListenHost + ":" + uiListenPort + "/");
            WebServiceHost host = null;

            try
            {
                // Create a ServiceHost for the FileService type and 
                // provide the base address.
                host = new WebServiceHost(typeof(FileService), new Uri[] { adrMetadataBase });

                // Enable metadata publishing.
                ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
                smb.HttpGetEnabled = true;
                host.Description.Behaviors.Add(smb);
                // Registers the contract's callback attribute as a service behavior so that a
                // "callback" query parameter wraps the JSON reply as JSONP; the binding must also
                // allow cross-domain script access, set below.
                host.Description.Behaviors.Add((IServiceBehavior)Attribute.GetCustomAttribute(typeof(FileService), typeof(JavascriptCallbackBehaviorAttribute)));

                // Explicitly add a WebHttpEndpoint (see: http://msdn.microsoft.com/en-us/library/bb412174.aspx)
                WebHttpBinding websBinding = new WebHttpBinding();
                websBinding.CrossDomainScriptAccessEnabled = true;
                host.AddServiceEndpoint(typeof(FileService), websBinding, adrServiceAdress);

                // Starts listening; errors such as an occupied port or missing URL permission
                // surface here and go to the catch block.
                host.Open();

                Console.WriteLine("-= SERVICE IS RUNNING =-");
                Console.WriteLine("   press ENTER to quit");
                // Blocks the console thread while WCF serves requests on its own threads.
                Console.ReadLine();

                // Close the ServiceHost.
                host.Close();
            }
            catch (Exception ex)
            {
                Program.Log("While opening/running host service: " + ex);
                if (host != null)
                {
                    // Abort tears the host down without the graceful close that Close would
                    // attempt.
                    host.Abort();
                }
            }
        }

        ////////////////////////////////////////////////////////////////

        public static void TryBakeQooxdoo(Dictionary<string, Object> dctResult)
        {
            // Try to bake qooxdo class and include build status as 'qooxdoojavascriptclassresult'
            // containing disk filename, count of layout files included and success/errors match.
            string strStatus = "?";
            string strPath = "?";
            int iFiles = 0;
            bool bSuccess = FileWriteJavascript(out strStatus, out strPath, out iFiles);

            string jspath = "path";
            string jsfiles = "files";
            string jsstatus = "status";
            string jssuccess = "success";

            var dct = new Dictionary<string, Object>();
            dct[jspath] = strPath;
            dct[jsfiles] = iFiles;
            dct[jsstatus] = strStatus;
            dct[jssuccess] = bSuccess;

            string jsclass = "qooxdoojavascriptclassresult";
            dctResult[jsclass] = dct;
        }

        /// <summary>
        /// Lists layout names as file names without the ".json" extension, from the top level of
        /// DirJsons only, paired with each file's read-only flag; an exception mid-way leaves the
        /// entries gathered so far.
        /// </summary>
        public static bool GetFiles(out string out_strStatus, out Dictionary<string, bool> out_dctNameReadonly)
        {
            bool bSuccess = true;
            out_strStatus = "No errors.";
            out_dctNameReadonly = new Dictionary<string, bool>();

            try
            {
                var files = Directory.EnumerateFiles(Program.GLOBAL_CONTEXT.DirJsons, "*.json", SearchOption.TopDirectoryOnly);
                foreach (string sFilePath in files)
                {
                    FileInfo fi = new FileInfo(sFilePath);
                    // Either separator counts, e.g. "data\\main.json" gives index 4, start 5, and
                    // a length of 15 - 5 - 5 = 5 yields "main".
                    int iLastIndex = sFilePath.LastIndexOfAny("/\\".ToCharArray());
                    int iStart = iLastIndex < 0 ? 0 : iLastIndex + 1;
                    out_dctNameReadonly.Add(sFilePath.Substring(iStart, sFilePath.Length - iStart - ".json".Length), fi.IsReadOnly);
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
                out_strStatus = "Exception: " + ex.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// Builds the layout path by plain concatenation, so DirJsons must end with a separator,
        /// and then requires the file's full directory to equal the layout directory itself,
        /// ignoring case and trailing separators; names such as "../x" or "sub/x" throw
        /// ArgumentException, which the callers turn into a failure status.
        /// </summary>
        private static string LayoutFilePath(string name)
        {
            string path = Program.GLOBAL_CONTEXT.DirJsons + name + ".json";
            // An empty DirJsons means the current directory, matching how the relative path in
            // path resolves.
            string baseDir = string.IsNullOrEmpty(Program.GLOBAL_CONTEXT.DirJsons) ? Directory.GetCurrentDirectory() : Path.GetFullPath(Program.GLOBAL_CONTEXT.DirJsons);
            string fileDir = Path.GetDirectoryName(Path.GetFullPath(path));
            char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            if (fileDir == null || !string.Equals(fileDir.TrimEnd(seps), baseDir.TrimEnd(seps), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Layout name outside of layout directory: '" + name + "'");
            }
            return path;
        }

        public static bool FileContentRead(out string out_strStatus, out string out_strContent, string name)
        {
            bool bSuccess = true;
            out_strStatus = "No errors.";
            out_strContent = null;

            try
            {
                string path = LayoutFilePath(name);
                // A missing file is reported as "Not found" with success false, not as an
                // exception.
                if (File.Exists(path))
                {
                    out_strContent = File.ReadAllText(path, Encoding.UTF8);
                }
                else
                {
                    bSuccess = false;
                    out_strStatus = "Not found: '" + name + "'";
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
                out_strStatus = "Exception: " + ex.Message;
            }

            return bSuccess;
        }

        public static bool FileContentWrite(out string out_strStatus, string name, string content)
        {
            bool bSuccess = true;
            out_strStatus = "No errors.";

            try
            {
                string path = LayoutFilePath(name);
                // CreateText creates or truncates the file and writes UTF-8; the directory has to
                // exist already.
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.Write(content);
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
                out_strStatus = "Exception: " + ex.Message;
            }

            return bSuccess;
        }

        public static bool FileDelete(out string out_strStatus, string name)
        {
            bool bSuccess = true;
            out_strStatus = "No errors.";

            try
            {
                string path = LayoutFilePath(name);
                // A missing file is not an error, which makes repeated deletes succeed.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                bSuccess = false;
                out_strStatus = "Exception: " + ex.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// Regenerates one JavaScript file from every layout: it needs DirQxFile and ClassQxFile,
        /// names the file after the last dotted segment of the class, reads all layouts and writes
        /// nothing if listing or any single read fails.
        /// </summary>
        public static bool FileWriteJavascript(out string out_strStatus, out string out_strPath, out int out_iFiles)
        {
            bool bSuccess = true;
            out_strStatus = "No errors.";
            out_strPath = "?";
            out_iFiles = 0;
            
            if (string.IsNullOrWhiteSpace(Program.GLOBAL_CONTEXT.DirQxFile) ||
                string.IsNullOrWhiteSpace(Program.GLOBAL_CONTEXT.ClassQxFile))
            {
                bSuccess = false;
                out_strStatus = "Qooxdoo javascript directory/class not configured.";
            }
            else
            {
                string[] parts = Program.GLOBAL_CONTEXT.ClassQxFile.Split(".".ToCharArray());

                // E.g. class "app.ui.Layouts" with directory "src/" gives "src/Layouts.js"; like
                // the layout path this is plain concatenation, so the directory needs a trailing
                // separator.
                out_strPath = Program.GLOBAL_CONTEXT.DirQxFile + parts[parts.Length - 1] + ".js";

                Dictionary<string, string> dctNameContent = new Dictionary<string, string>();
                string content = "";
                string status = "?";
                Dictionary<string, bool> dctNameReadonly = null;

                bSuccess = GetFiles(out status, out dctNameReadonly);
                if (!bSuccess)
                {
                    out_strStatus = "Get file list: " + status;
                }
                else
                {
                    // Keys are seeded first; after a failed read the later entries would stay
                    // null, but the map is only used when every read succeeded.
                    foreach (var name in dctNameReadonly.Keys)
                    {
                        dctNameContent[name] = null;
                    }

                    // The count is set before reading, so it reports the number of layouts found
                    // even when the bake later fails.
                    out_iFiles = dctNameReadonly.Count;
                    
                    foreach (string name in dctNameReadonly.Keys)
                    {
                        string content_result = null;
                        // Stops at the first unreadable layout, keeping its status for the "Get
                        // file content" message.
                        if (!(bSuccess = FileContentRead(out status, out content_result, name)))
                        {
                            break;
                        }
                        dctNameContent[name] = content_result;
                    }

                    if (!bSuccess)
                    {
                        out_strStatus = "Get file content: " + status;
                    }
                    else
                    {
                        // Converts the full class name and the name-to-content map into the class
                        // source text.
                        content = JsonToJavascript.BakeQooxdooClass(Program.GLOBAL_CONTEXT.ClassQxFile, dctNameContent);

                        try
                        {
                            // Replaces the previously generated class file in full on every bake.
                            using (StreamWriter sw = File.CreateText(out_strPath))
                            {
                                sw.Write(content);
                            }
                        }
                        catch (Exception ex)
                        {
                            bSuccess = false;
                            out_strStatus = "Exception: " + ex.Message;
                        }
                    }
                }
            }
            
            return bSuccess;
        }

    
    }
}
