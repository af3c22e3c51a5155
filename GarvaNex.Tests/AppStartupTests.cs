/*
 * Checks that App.xaml's StartupUri names a page compiled into the assembly's
 * "GarvaNex.g.resources", where compiled XAML is listed under lowercase .baml keys.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace GarvaNex.Tests
{
    public class AppStartupTests
    {
        [Fact]
        public void StartupUri_NamesACompiledPage()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "002_GarvaNex", "src", "App.xaml"))) dir = dir.Parent;
            string startup = XDocument.Load(Path.Combine(dir.FullName, "002_GarvaNex", "src", "App.xaml")).Root.Attribute("StartupUri").Value;

            var pages = new List<string>();
            using (var reader = new ResourceReader(typeof(MaxRectsBinPack).Assembly.GetManifestResourceStream("GarvaNex.g.resources")))
                foreach (DictionaryEntry entry in reader) pages.Add((string)entry.Key);

            // WPF resolves it from the root when App.xaml is empty, from App.xaml's own place when it has content
            foreach (string baseUri in new[] { "http://application/", "http://application/src/app.xaml" })
            {
                // E.g. "MainWindow.xaml" against the second base resolves to
                // "src/mainwindow.xaml", which must appear as "src/mainwindow.baml".
                string page = new Uri(new Uri(baseUri), startup).AbsolutePath.TrimStart('/').ToLowerInvariant();
                Assert.Contains(Path.ChangeExtension(page, ".baml"), pages);
            }
        }
    }
}
