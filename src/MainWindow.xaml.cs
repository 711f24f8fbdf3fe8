/*
 * Saves the window's title, position and size to an XML file in the user's profile folder when the
 * window closes, and restores them at startup. It also downloads a currency-rate XML feed and
 * lists its entries. The constructor must set the file path before loading the settings. The save
 * handler writes the same element names the loader reads. Numbers are written and parsed with one
 * fixed culture, so both sides agree on the decimal separator.
 */
using System.Windows;
using System;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Text;

namespace LinqToXmlWpf;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set once in the constructor and then used by both the save-on-close handler and the loader.
    /// </summary>
    string xmlFilePath;
    /// <summary>
    /// Used for every number and date conversion so that saved values parse back the same way; this
    /// culture uses a comma as the decimal separator, so 812.5 is stored as "812,5".
    /// </summary>
    IFormatProvider fp = CultureInfo.GetCultureInfo("pl-PL");

    public MainWindow()
    {
        InitializeComponent();
        xmlFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "okno.xml");
        // Runs after the path is assigned. The text box is filled from the resulting Title, which
        // raises TextChanged and sets Title to the same value again.
        wczytajUstawieniaOkna();
        tbTytułOkna.Text = Title;
    }

    private void tbTytułOkna_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Keeps the title in step with every edit, so the title saved on close is whatever the box
        // held last.
        Title = tbTytułOkna.Text;
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // The element and attribute names here must match those the loader reads; otherwise the
        // next start falls back to the default values.
        XDocument doc = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            new XComment("Zapisano " + DateTime.Now.ToString(fp)),
            new XElement("okno",
                new XAttribute("tytuł", Title),
                new XElement("położenie",
                    new XElement("X", Left.ToString(fp)),
                    new XElement("Y", Top.ToString(fp))
                ),
                new XElement("rozmiar",
                    new XElement("W", Width.ToString(fp)),
                    new XElement("H", Height.ToString(fp))
                )
            )
        );
        doc.Save(xmlFilePath);
    }

    private void wczytajUstawieniaOkna()
    {
        try
        {
            // Any failure falls through to the catch, which applies every default and overwrites
            // values already set: a missing file, a missing element (Value read on null) or an
            // unparsable number.
            XDocument doc = XDocument.Load(xmlFilePath);
            this.Title = doc.Root.Attribute("tytuł").Value;
            this.Left = Double.Parse(doc.Root.Element("położenie").Element("X").Value, fp);
            this.Top = Double.Parse(doc.Root.Element("położenie").Element("Y").Value, fp);
            this.Width = Double.Parse(doc.Root.Element("rozmiar").Element("W").Value, fp);
            this.Height = Double.Parse(doc.Root.Element("rozmiar").Element("H").Value, fp);
        }
        catch
        {
            this.Title = "Tytuł zastępczy";
            this.Left = 100;
            this.Top = 100;
            this.Width = 800;
            this.Height = 600;
        }
    }

    /// <summary>
    /// Holds one parsed feed entry; ToString builds the line shown in the list box.
    /// </summary>
    class KursWaluty {
        public string NazwaWaluty, KodWaluty;
        public double KursŚredni;

        public override string ToString()
        {
            return $"{NazwaWaluty} {KodWaluty} - {KursŚredni}";
        }
    }

    KursWaluty parsujElementPozycja(XElement element)
    {
        // Rejects elements of any other name. A missing child element throws when Value is read,
        // and a rate not in the fixed culture's number format throws from Parse.
        if (element.Name != "pozycja") throw new Exception("Niepoprawny typ elementu XML");
        KursWaluty k = new KursWaluty
        {
            NazwaWaluty = element.Element("nazwa_waluty").Value,
            KodWaluty = element.Element("kod_waluty").Value,
            KursŚredni = Double.Parse(element.Element("kurs_sredni").Value, fp)
        };
        return k;
    }

    private async void btnKursyWalut_Click(object sender, RoutedEventArgs e)
    {
        string adresUrl = "https://static.nbp.pl/dane/kursy/xml/LastA.xml";
        // The download is awaited, so the UI stays responsive; a network or parse error is shown
        // in a message box instead of escaping the handler.
        try
        {
            using (HttpClient wwwClient = new())
            using (System.IO.Stream strWWW = await wwwClient.GetStreamAsync(adresUrl))
            {
                // The code-pages provider must be registered before ISO-8859-2 can be requested,
                // because that encoding is not available by default on .NET Core.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                var reader = new StreamReader(strWWW, Encoding.GetEncoding("ISO-8859-2"));
                string strWWWContent = await reader.ReadToEndAsync();
                XDocument doc = XDocument.Parse(strWWWContent);
                XElement[] pozycje = doc.Root.Elements("pozycja").ToArray();

                List<KursWaluty> kursyList = new List<KursWaluty>(pozycje.Length);
                // Runs only after the download and parse succeed, so a failed request leaves the
                // old list shown; an entry that fails to parse inside the loop leaves a partial
                // list.
                lbKursyWalut.Items.Clear();

                foreach (XElement pozycja in pozycje) {
                    KursWaluty kurs = parsujElementPozycja(pozycja);
                    kursyList.Add(kurs);
                    lbKursyWalut.Items.Add(kurs.ToString());
                }


                var kursyLINQ = doc
                    .Root
                    .Elements("pozycja")
                    .Select(element => new { element, kurs = parsujElementPozycja(element) })
                    .Where(x => x.kurs.KursŚredni > 1)
                    .Select(y => y.kurs.ToString());
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Kursy walut", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
