// Does a caller's part for each library and the host's part for the plug-in, one verb each.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Org.Melrotor.MelrotorSign.API_Firma;
using Org.Melrotor.MelrotorSign.API_Firma.Crypto;
using Org.Melrotor.MelrotorSign.API_verificacion.XAdES;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;
using Org.Melrotor.MelrotorSign.PluginBase;
using Delegates = Org.Melrotor.MelrotorSign.PluginBase.Delegates;

static class Program
{
    /// <summary>
    /// Exit code 0 means success, 1 a FAIL result from signing or timestamping, and 2 an unknown
    /// verb or wrong argument count.
    /// </summary>
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            // The counts include the verb: input, p12 path and password, with an optional TSA
            // address as the fifth argument.
            case "sign" when args.Length == 4 || args.Length == 5: return Sign(args);
            case "timestamp" when args.Length == 3: return Timestamp(args[1], args[2]);
            // These verbs return 0 whatever they find, and their exceptions leave Main uncaught.
            case "verify" when args.Length == 2: Verify(args[1]); return 0;
            case "plugin" when args.Length == 2: Plugin(args[1]); return 0;
        }
        Console.Error.WriteLine("usage: sign <in.pdf> <cert.p12> <password> [tsa-url] | timestamp <in.pdf> <tsa-url> | verify <file.xml> | plugin <PluginTheme.dll>");
        return 2;
    }

    static SignConfig Config()
    {
        var sign = new SignConfig();
        sign.changeStatusDel = (file, st, info) => Console.WriteLine(file + ": " + st + (info == null ? "" : " (" + info + ")"));
        return sign;
    }

    static int Report(ResultDetailed rd, SignConfig sign, string pdf)
    {
        Console.WriteLine("result: " + rd.result + (rd.info == null ? "" : " (" + rd.info + ")"));
        // The path is recomputed from the input name: with the default suffix, docs/a.pdf gives
        // docs/a_signed.pdf, or null if the folder is missing.
        Console.WriteLine("output: " + sign.genericConfig.modoDeSalida.getPathSalida(pdf, sign));
        return rd.result == ResultDetailed.Result.OK ? 0 : 1;
    }

    static int Sign(string[] args)
    {
        SignConfig sign = Config();
        // A wrong password or a store without a key entry throws here, outside any catch.
        sign.certConfig.mgr = new CertificateManager(args[2], args[3]);
        sign.pdfConfig.showStampSign = true;
        sign.pdfConfig.reason = "Example signature";
        sign.pdfConfig.location = "Example";
        if (args.Length == 5)
        {
            sign.timeStampConfig.useTS = true;
            sign.timeStampConfig.url = args[4];
        }
        return Report(new PDFSignatureEngine().DoSignatureToFile(sign, new DataToSign(args[1])), sign, args[1]);
    }

    static int Timestamp(string pdf, string url)
    {
        SignConfig sign = Config();
        // Only the TSA address is set; no certificate is loaded for this verb.
        sign.timeStampConfig.url = url;
        return Report(new PDFSignatureEngine().DoTimestampToFile(sign, new DataToSign(pdf)), sign, pdf);
    }

    static void Verify(string file)
    {
        // Whitespace is kept so the bytes that get digested match the signed document.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(file);
        // Every ds:Reference in the file is checked on its own, and an unknown transform or a
        // missing target throws.
        foreach (XmlElement reference in doc.GetElementsByTagName("Reference", "http://www.w3.org/2000/09/xmldsig#"))
            Console.WriteLine(reference.GetAttribute("URI") + ": " + new XMLReference(reference).verify());
    }

    static void Plugin(string dll)
    {
        // A missing type gives null here and a NullReferenceException on the next line.
        Type type = Assembly.LoadFrom(dll).GetType("Org.Melrotor.MelrotorSign.PluginTheme.PluginConnect");
        // getInstance is static and parameterless, hence the null target and arguments.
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
        // Properties come back as object, and each is cast to the delegate type it holds before
        // being called.
        var image = ((Delegates.Func<Image>)plugin.getProperty("getImage"))();
        Console.WriteLine("getImage: " + (image == null ? "none" : image.Width + "x" + image.Height));
        foreach (string key in new[] { "getUrl", "getProductCode", "getUninstallCode", "getVersion", "getNewsTitle" })
            Console.WriteLine(key + ": " + ((Delegates.Func<string>)plugin.getProperty(key))());
        foreach (var news in ((Delegates.Func<List<Dictionary<string, string>>>)plugin.getProperty("getNews"))())
            Console.WriteLine("getNews: " + news["title"] + " <" + news["link"] + ">");
        // An unknown property name is printed as null.
        Console.WriteLine("unknown: " + (plugin.getProperty("unknown") ?? "null"));
    }
}
