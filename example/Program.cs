// Does a caller's part for each library and the host's part for the plug-in, one verb each.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Org.Melrotor.MelrotorSign.API_verificacion.XAdES;
using Org.Melrotor.MelrotorSign.PluginBase;
using Delegates = Org.Melrotor.MelrotorSign.PluginBase.Delegates;

static class Program
{
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "verify" when args.Length == 2: Verify(args[1]); return 0;
            case "plugin" when args.Length == 2: Plugin(args[1]); return 0;
        }
        Console.Error.WriteLine("usage: verify <file.xml> | plugin <PluginTheme.dll>");
        return 2;
    }

    static void Verify(string file)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(file);
        foreach (XmlElement reference in doc.GetElementsByTagName("Reference", "http://www.w3.org/2000/09/xmldsig#"))
            Console.WriteLine(reference.GetAttribute("URI") + ": " + new XMLReference(reference).verify());
    }

    static void Plugin(string dll)
    {
        Type type = Assembly.LoadFrom(dll).GetType("Org.Melrotor.MelrotorSign.PluginTheme.PluginConnect");
        var plugin = (PluginConnect)type.GetMethod("getInstance").Invoke(null, null);
        var form = new Form();
        plugin.initializePlugin(form);
        Control menu = plugin.getMenu();
        form.Controls.Add(menu);
        Console.WriteLine("name: " + plugin.getPluginName());
        Console.WriteLine("title: " + plugin.getTitle());
        Console.WriteLine("button: " + (plugin.getButton()?.ToString() ?? "none"));
        Console.WriteLine("menu: " + menu.GetType().Name);
        Console.WriteLine("pluginType: " + plugin.getProperty("pluginType"));
        var image = ((Delegates.Func<Image>)plugin.getProperty("getImage"))();
        Console.WriteLine("getImage: " + (image == null ? "none" : image.Width + "x" + image.Height));
        foreach (string key in new[] { "getUrl", "getProductCode", "getUninstallCode", "getVersion", "getNewsTitle" })
            Console.WriteLine(key + ": " + ((Delegates.Func<string>)plugin.getProperty(key))());
        foreach (var news in ((Delegates.Func<List<Dictionary<string, string>>>)plugin.getProperty("getNews"))())
            Console.WriteLine("getNews: " + news["title"] + " <" + news["link"] + ">");
        Console.WriteLine("unknown: " + (plugin.getProperty("unknown") ?? "null"));
    }
}
