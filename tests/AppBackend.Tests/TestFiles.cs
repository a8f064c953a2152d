/*
 * Builds the XML the tests feed to API and keeps each test's files apart. Config writes a full
 * configuration whose source mapping matches the elements that SourceFile, Worker and Component
 * produce.
 */
using AppBackend.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace AppBackend.Tests
{
    /// <summary>
    /// A temp folder with the configuration and source XML files that a test writes, and an API
    /// whose notifications are recorded.
    /// </summary>
    internal sealed class TestFiles : IDisposable
    {
        /// <summary>
        /// Each instance gets a new uniquely named subfolder of the system temp folder.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("appbackend").FullName;
        public readonly API Api = new API();
        public readonly List<INotification> Notifications = new List<INotification>();

        public TestFiles()
        {
            // Subscribed before any call, so every notification is recorded in the order raised.
            Api.Notification += (sender, notification) => Notifications.Add(notification);
        }

        public string Write(string name, string text)
        {
            var path = Path.Combine(Folder, name);
            // Creating parent folders lets names such as "Zrodla/a.xml" work; an existing file is
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public IConfig ReadConfig(string config)
        {
            // Every call rewrites the same Konfiguracja.xml, so a test can load a second config
            // over the first.
            return Api.ReadConfig(Write("Konfiguracja.xml", config));
        }

        public void Dispose()
        {
            // Deletes recursively; files written outside Folder are not removed.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// sourceDirectory is inserted as given. Tests pass "Zrodla" when no folder is read, and a
        /// full path under Folder when ReadAllSourceFiles must find files.
        /// </summary>
        public static string Config(string sourceDirectory, string finishAt = "-", string noR2P = "TAK", string r2pBin = "R2PBin", string companyId = "4")
        {
            // The DietaWirtualna mapping gives the fixed number 30 through wartosc instead of a
            // path.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Konfiguracja>
  <System>
    <R2PBin>{r2pBin}</R2PBin>
    <IdFirmy>{companyId}</IdFirmy>
    <KatalogZrodlowy>{sourceDirectory}</KatalogZrodlowy>
    <ZakonczNa>{finishAt}</ZakonczNa>
    <BezR2P>{noR2P}</BezR2P>
    <BezInterfejsu>TAK</BezInterfejsu>
    <TylkoDokladnePorycia>NIE</TylkoDokladnePorycia>
    <ProcentPokrycia>80</ProcentPokrycia>
    <TrybImportu>NADPISUJ</TrybImportu>
  </System>
  <MapowaniePracowników>
    <ZestawMapujacy priorytet=""2""><Pesel>TAK</Pesel></ZestawMapujacy>
    <ZestawMapujacy priorytet=""1""><Imie>TAK</Imie><Nazwisko>TAK</Nazwisko><X_I>NIE</X_I></ZestawMapujacy>
  </MapowaniePracowników>
  <MapowanieSkladnikow>
    <Skladnik><Nazwa>Premia</Nazwa><IdR2P>101</IdR2P><NrGalvedex>10</NrGalvedex><SumujKwotyDlaIdentycznychOkresow>TAK</SumujKwotyDlaIdentycznychOkresow></Skladnik>
    <Skladnik><Nazwa>Nadgodziny</Nazwa><IdR2P>102</IdR2P><NrGalvedex>20</NrGalvedex><SumujKwotyDlaIdentycznychOkresow>NIE</SumujKwotyDlaIdentycznychOkresow></Skladnik>
    <Skladnik><Nazwa>Dieta</Nazwa><IdR2P>103</IdR2P><NrGalvedex>30</NrGalvedex></Skladnik>
  </MapowanieSkladnikow>
  <MapowanieZrodlowegoXML>
    <Pracownik>
      <TagGlowny>//Pracownik</TagGlowny>
      <X_I>./X_I</X_I>
      <Imie>./Imie</Imie>
      <Nazwisko>./Nazwisko</Nazwisko>
      <Identyfikator>./Identyfikator</Identyfikator>
      <Pesel>./Pesel</Pesel>
      <NrKartyRCP>./KartaRCP</NrKartyRCP>
      <SkladnikPlacy>
        <TagGlowny>./Skladnik</TagGlowny>
        <NrSkladnika>./Numer</NrSkladnika>
        <Kwota>./Kwota</Kwota>
        <ZakresOd>./Od</ZakresOd>
        <ZakresDo>./Do</ZakresDo>
      </SkladnikPlacy>
      <DietaWirtualna>
        <TagGlowny>./Dieta</TagGlowny>
        <NrSkladnika wartosc=""tak"">30</NrSkladnika>
        <Kwota>./Kwota</Kwota>
        <ZakresOd>./Od</ZakresOd>
        <ZakresDo>./Do</ZakresDo>
      </DietaWirtualna>
    </Pracownik>
  </MapowanieZrodlowegoXML>
</Konfiguracja>";
        }

        public static string SourceFile(params string[] workers)
        {
            return "<Dane>" + string.Concat(workers) + "</Dane>";
        }

        public static string Worker(string firstName, string lastName, params string[] components)
        {
            return $"<Pracownik><Imie>{firstName}</Imie><Nazwisko>{lastName}</Nazwisko>{string.Concat(components)}</Pracownik>";
        }

        /// <summary>
        /// Components share the default period unless a test overrides start or end.
        /// </summary>
        public static string Component(string number, string amount, string start = "2026-01-01", string end = "2026-01-31")
        {
            return $"<Skladnik><Numer>{number}</Numer><Od>{start}</Od><Do>{end}</Do><Kwota>{amount}</Kwota></Skladnik>";
        }
    }
}
