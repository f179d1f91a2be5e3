/*
 * Checks the values the theme plug-in hands its host through getProperty against the files it
 * ships. Most keys give a parameterless delegate that the test invokes to get the value.
 * pluginType instead gives a boxed long, and an unknown key gives null.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using Org.Melrotor.MelrotorSign.PluginBase.Delegates;
using Xunit;
using Plugin = Org.Melrotor.MelrotorSign.PluginTheme.PluginConnect;

public class PluginThemeTests
{
    [Fact]
    public void AnswersTheHostFromTheShippedFiles()
    {
        var plugin = Plugin.getInstance();
        // Casts to the Func of the plug-in delegates namespace, not System's; a key whose value is
        // of another type throws InvalidCastException.
        string Get(string key) => ((Func<string>)plugin.getProperty(key))();

        Assert.Equal("customplug", plugin.getPluginName());
        Assert.Equal(26L, plugin.getProperty("pluginType"));
        Assert.Equal("https://www.example.org/", Get("getUrl"));
        Assert.Equal("CUSTOM-001", Get("getProductCode"));
        Assert.Equal("1.0.0", Get("getVersion"));
        Assert.Equal("News", Get("getNewsTitle"));
        // The uninstall code must equal the Guid attribute of the plug-in's own assembly.
        var guid = typeof(Plugin).Assembly.GetCustomAttribute<GuidAttribute>().Value;
        Assert.Equal(guid, Get("getUninstallCode"));
        var image = ((Func<Image>)plugin.getProperty("getImage"))();
        Assert.Equal(new Size(64, 32), image.Size);
        var news = ((Func<List<Dictionary<string, string>>>)plugin.getProperty("getNews"))();
        var item = Assert.Single(news);
        Assert.Equal("Welcome", item["title"]);
        Assert.Equal("https://www.example.org/news/1", item["link"]);
        Assert.Null(plugin.getProperty("unknown"));
    }
}
