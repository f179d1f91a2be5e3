/*
 * Supplies a host with delegates that read branding data: a logo image found beside the plugin
 * assembly, and a url, product code, version and news entries read from configuration.xml in that
 * same folder. The host asks getProperty for a name and gets back a Func bound to this instance.
 * Calling it runs an XPath query through getConfigurationXML, which parses the file once into a
 * shared static document. Most getters swallow exceptions and return null, so a missing file or
 * node gives null. getNews is the exception and lets errors through. The uninstall code comes from
 * the assembly's Guid attribute instead of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Org.Melrotor.MelrotorSign.PluginBase;
using Org.Melrotor.MelrotorSign.PluginBase.Delegates;
using System.Drawing;
using System.Xml;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;


namespace Org.Melrotor.MelrotorSign.PluginTheme
{
    public class PluginConnect : PluginBase.PluginConnect
    {

        /// <summary>
        /// Shared by all instances and set only after a successful parse, so every delegate queries
        /// the same cached document.
        /// </summary>
        private static XmlDocument contentXML;

        public override string getPluginName()
        {
            return "customplug";
        }

        public override string getTitle()
        {
            return "";
        }

        public static PluginBase.PluginConnect getInstance()
        {
            return new PluginConnect();
        }

        public override PluginBase.PluginConnect.ButtonInfo getButton()
        {
            return null;
        }

        private Form getForm(Form f)
        {
            return null;
        }

        public override void initializePlugin(System.Windows.Forms.Control referece)
        {
           
        }

        public override Control getMenu()
        {
            return new MenuStrip();
        }

        /// <summary>
        /// Unknown names return null. A new delegate is built on every call.
        /// </summary>
        public override object getProperty(string propertyName)
        {
            switch (propertyName)
            {
                case "pluginType": return 26L;
                case "getImage": return new PluginBase.Delegates.Func<Image>(getImage);
                case "getUrl": return new PluginBase.Delegates.Func<String>(getUrl);
                case "getProductCode": return new PluginBase.Delegates.Func<String>(getProductCode);
                case "getUninstallCode": return new PluginBase.Delegates.Func<String>(getUninstallCode);
                case "getVersion": return new PluginBase.Delegates.Func<String>(getVersion);
                case "getNews": return new PluginBase.Delegates.Func<List<Dictionary<string, string>>>(getNews);
                case "getNewsTitle": return new PluginBase.Delegates.Func<string>(getNewsTitle);
                default: return null;
            }
        }

        /// <summary>
        /// Uses the folder of the executing assembly, not the working directory, so lookups do not
        /// depend on where the host was started.
        /// </summary>
        private string getPathInstallation() {

            string instLocation = Assembly.GetExecutingAssembly().Location;

            string codebase = Directory.GetParent(instLocation).FullName;

            return codebase;
        }

        /// <summary>
        /// A news element is kept only if it has both a title and a link child, so
        /// &lt;news&gt;&lt;title&gt;A&lt;/title&gt;&lt;/news&gt; is dropped. If a child repeats,
        /// the last one wins because the dictionary entry is overwritten. With no try/catch, a
        /// missing configuration file throws to the caller.
        /// </summary>
        private List<Dictionary<string, string>> getNews()
        {
            XmlNodeList newsList = getConfigurationXML("/data/defaultNews/news");
            List<Dictionary<string, string>> newsListFiltered = new List<Dictionary<string,string>>();

            foreach (XmlNode node in newsList) {
                if (node.Name == "news") {
                    bool titleFind = false, linkFind = false;
                    var dic = new Dictionary<string, string>();
                    foreach (XmlNode node2 in node.ChildNodes) {

                        if (node2.Name == "title")
                        {
                            titleFind = true;
                            dic["title"] = node2.InnerText;
                        }

                        if (node2.Name == "link")
                        {
                            linkFind = true;
                            dic["link"] = node2.InnerText;
                        }

                    }
                    if ( titleFind && linkFind ) {
                        newsListFiltered.Add(dic);
                    }
                }
            }

            return newsListFiltered;
        }



        /// <summary>
        /// Names are tried in the outer loop and extensions in the inner one, giving logo.jpeg,
        /// logo.jpg, logo.gif, logo.png, then escudo.*. The first file that loads is returned. If
        /// nothing loads, the result is null.
        /// </summary>
        public Image getImage()
        {
            string instLocation = getPathInstallation();

            List<string> possibleNames = new List<String>{"logo", "escudo"};
            List<string> possibleExtensions = new List<String> {"jpeg", "jpg", "gif", "png"};
            Bitmap result = null;

            bool find = false;

            foreach (string name in possibleNames) {
                foreach (string extension in possibleExtensions) {
                    try {
                        string[] files = Directory.GetFiles(instLocation, name + "." + extension);
                        
                        if (files != null) {
                            foreach (string filename in files ) {
                                // If the loaded image is not a Bitmap, the cast throws. The empty
                                // catch then abandons the rest of that pattern's files and moves
                                // on to the next extension.
                                result = (Bitmap) Image.FromFile(filename);
                                if (result != null)
                                {
                                    find = true;
                                    break;
                                }
                            }
                            if (find) { break; }
                        }
                        
                    } catch
                    {
                    }
                }
                if (find) { break; }
            }
            
            return result;
        }

        /// <summary>
        /// Returns the text of the first match only. An empty result makes nodes[0].InnerText
        /// throw, and every caller turns that into null.
        /// </summary>
        private string getConfiguration(string xmlPath)
        {
            var nodes = getConfigurationXML( xmlPath );
            return nodes[0].InnerText;
        }

        private XmlNodeList getConfigurationXML(string xmlPath)
        {

            string path = getPathInstallation();

            // The separator is a hard-coded backslash.
            path += "\\configuration.xml";

            // The parsed file is cached in a static field for the whole process, so later edits to
            // configuration.xml are not seen until restart; a failed Load caches nothing, so the
            // next call retries.
            if (contentXML == null)
            {
                XmlDocument doc = new XmlDocument();
                XmlReaderSettings settings = new XmlReaderSettings();
                // Whitespace-only nodes are dropped, so the ChildNodes loop in getNews sees only
                // element and text content.
                settings.IgnoreWhitespace = true;
                XmlParserContext pc = new XmlParserContext(null, null, "", XmlSpace.Preserve);
                using (XmlReader reader = XmlReader.Create(path, settings, pc))
                {
                    doc.Load(reader);
                }
                contentXML = doc;
            }

            // The namespace manager has no prefixes added. Queries therefore match only elements
            // in no namespace, and a file with a default xmlns would return empty lists.
            XmlNamespaceManager nm = new XmlNamespaceManager(contentXML.NameTable);
            XmlNodeList aNodes = contentXML.SelectNodes(xmlPath, nm);

            return aNodes;
        }

        public string getUrl()
        {
            try
            {
                // //text() selects every descendant text node, but only the first is used. So
                // <url>a<b/>c</url> yields "a".
                return getConfiguration("/data/url//text()");
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Reads the first GuidAttribute declared on this assembly. If none is declared, indexing
        /// the empty array throws, and getUninstallCode catches it.
        /// </summary>
        private static string getAssemblyGuid()
        {
            var attributes = (GuidAttribute[])Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
            return attributes[0].Value;
        }

        public string getProductCode()
        {
            try
            {
                return getConfiguration("/data/code//text()");
            }
            catch
            {
            }
            return null;
        }

        public string getUninstallCode()
        {
            try
            {
                return getAssemblyGuid();
            }
            catch
            {
            }
            return null;
        }

        private string getVersion()
        {
            try
            {
                return getConfiguration("/data/version//text()");
            }
            catch
            {
            }
            return null;
        }

        private string getNewsTitle()
        {
            try
            {
                // The title is read from defaultNews, alongside the news entries that getNews
                // collects.
                return getConfiguration("/data/defaultNews/title//text()");
            }
            catch
            {

            }
            return null;
        }

        

    }

    

}
