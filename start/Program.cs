// The start: the phone's part and no more. Runs the news-sites replacement and points http_proxy at it
// (with --sites-stopped it stops it again, as if the network were down), then does what the phone does:
// reads the start page from Properties/WMAppManifest.xml, creates App, raises Launching and navigates
// there, and passes the typed gestures to the stand-in phone.
namespace CNews.Start
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Stubs;

    public static class Program
    {
        public static TextPhone StartApp()
        {
            XDocument manifest;
            using (Stream stream = typeof(App).Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"))
            {
                manifest = XDocument.Load(stream);
            }
            string startPage = (string)manifest.Descendants("DefaultTask").Single().Attribute("NavigationPage");

            TextPhone phone = new TextPhone(() => new App().RootFrame);
            phone.Launch(new Uri("/" + startPage, UriKind.Relative));
            return phone;
        }

        public static void Main(string[] args)
        {
            using (NewsSitesServer sites = new NewsSitesServer(Path.Combine(AppContext.BaseDirectory, "NewsSites")) { Log = Console.Out })
            {
                Environment.SetEnvironmentVariable("http_proxy", sites.ProxyUrl);
                if (args.Contains("--sites-stopped"))
                {
                    sites.Dispose();
                }

                TextPhone phone = StartApp();
                Console.WriteLine("Gestures: " + TextPhone.Gestures);
                Console.WriteLine(phone.Screen());
                for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    Console.WriteLine("> " + line);
                    Console.WriteLine(phone.Do(line));
                }
            }
        }
    }
}
