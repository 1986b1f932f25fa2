/*
 * Supplies the launcher's interface text in fifteen languages and an HTTP message handler that
 * answers update-server requests from a local folder. LocalText turns a language setting into one
 * of its supported codes, then maps an English key string to the matching entry of that language's
 * row. Spanish text is passed in by the caller, and English comes back unchanged. Validate checks
 * that every translation row lines up with the key list. OfflinePayloadHandler can be given to an
 * HttpClient in place of the network. It serves the manifest, its signature and blobs named by 64
 * hex characters, and honours a single open-ended byte range so a download can resume part way.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace GalleDex {
/// <summary>
/// Static lookup of interface text. Strings are found by their exact English wording rather than by
/// an id, so a caller's English literal must match an entry in Keys character for character,
/// including the … ellipsis character, embedded line breaks and leading spaces; a string that
/// matches nothing is shown in English whatever language is chosen.
/// </summary>
public static class LocalText {
 /// <summary>
 /// Language codes that Effective accepts. en and es have no row in Texts: English text is the key
 /// itself, and Spanish is supplied by each Translate caller as its es argument.
 /// </summary>
 public static readonly string[] Codes = new string[] {"en","es","de","fr","it","pt","pl","ro","tr","cs","da","nl","el","hu","ru"};
 /// <summary>
 /// Display names in the same order as Codes, so each entry names the code at the same index;
 /// adding or moving a language means changing both arrays together.
 /// </summary>
 public static readonly string[] Names = new string[] {"English","Español","Deutsch","Français","Italiano","Português","Polski","Română","Türkçe","Čeština","Dansk","Nederlands","Ελληνικά","Magyar","Русский"};
 /// <summary>
 /// English source strings, 35 of them. A key's position is the column index into every row of
 /// Texts, so inserting or reordering a key shifts every translation after it; a new key must go at
 /// the same position in every row.
 /// </summary>
 private static readonly string[] Keys = new string[] {
  "Website ↗","Create an account ↗","REPAIR","Change folder","PAUSE","PLAY","RETRY","RESUME","INSTALL & PLAY",
  "Checking for updates…","Checking your game files…","Downloading Rensarel…","Verifying the download…",
  "All set. The Three Kingdoms await.","Rensarel is ready to install.","Prepare for your next adventure.",
  "Your next story\nstarts here.","Forge your gear. Find your guild.\nEarn your place among the Three Kingdoms.","HARD PROGRESSION  /  PvP ARENAS  /  PROFESSIONS",
  " files"," · Resumable download","Folder: ","Download paused. You can resume whenever you like.",
  "Close Rensarel before updating or repairing.","Could not connect. Check your connection and select Retry.",
  "The update did not pass verification. Retry or contact support.",
  "Not enough disk space. Choose another folder or free some space.",
  "This folder is not writable. Choose another location.",
  "Could not complete the operation. Close the game and retry.",
  "Pausing…","Saving download progress…","Rensarel is running. Enjoy your journey!",
  "Choose your Rensarel installation folder.","Select Install to prepare this folder.","Open rensarel.example in your browser."};
 /// <summary>
 /// Translation rows keyed by language code, each in Keys order. A row shorter than Keys would make
 /// Translate index past its end for the later keys, and a misplaced entry silently shows the wrong
 /// text; Validate reports only the first of these.
 /// </summary>
 private static readonly Dictionary<string,string[]> Texts = new Dictionary<string,string[]>{
  {"de",new string[] {"Webseite ↗","Konto erstellen ↗","REPARIEREN","Ordner ändern","PAUSE","SPIELEN","ERNEUT VERSUCHEN","FORTSETZEN","INSTALLIEREN","Suche nach Updates…","Spieldateien werden geprüft…","Rensarel wird heruntergeladen…","Download wird geprüft…","Alles bereit. Die Drei Reiche warten.","Rensarel ist zur Installation bereit.","Bereite dein nächstes Abenteuer vor.","Deine Geschichte\nbeginnt hier.","Schmiede deine Ausrüstung. Finde deine Gilde.\nVerdiene dir deinen Platz in den Drei Reichen.","HARTER FORTSCHRITT  /  PvP-ARENEN  /  BERUFE"," Dateien"," · Fortsetzbarer Download","Ordner: ","Download pausiert. Du kannst ihn jederzeit fortsetzen.","Schließe Rensarel vor einem Update oder einer Reparatur.","Verbindung fehlgeschlagen. Prüfe deine Verbindung und versuche es erneut.","Die Prüfung des Updates ist fehlgeschlagen. Versuche es erneut oder kontaktiere den Support.","Nicht genug Speicherplatz. Wähle einen anderen Ordner oder schaffe Platz.","Dieser Ordner ist schreibgeschützt. Wähle einen anderen Speicherort.","Vorgang fehlgeschlagen. Schließe das Spiel und versuche es erneut.","Wird pausiert…","Downloadfortschritt wird gespeichert…","Rensarel läuft. Gute Reise!","Wähle den Installationsordner für Rensarel.","Wähle Installieren, um diesen Ordner vorzubereiten.","Öffne rensarel.example in deinem Browser."}},
  {"fr",new string[] {"Site web ↗","Créer un compte ↗","RÉPARER","Changer de dossier","PAUSE","JOUER","RÉESSAYER","REPRENDRE","INSTALLER ET JOUER","Recherche de mises à jour…","Vérification des fichiers du jeu…","Téléchargement de Rensarel…","Vérification du téléchargement…","Tout est prêt. Les Trois Royaumes vous attendent.","Rensarel est prêt à être installé.","Préparez votre prochaine aventure.","Votre histoire\ncommence ici.","Forgez votre équipement. Trouvez votre guilde.\nGagnez votre place parmi les Trois Royaumes.","PROGRESSION DIFFICILE  /  ARÈNES PvP  /  MÉTIERS"," fichiers"," · Téléchargement reprenable","Dossier : ","Téléchargement en pause. Reprenez quand vous le souhaitez.","Fermez Rensarel avant une mise à jour ou une réparation.","Connexion impossible. Vérifiez votre connexion et réessayez.","La mise à jour n'a pas passé la vérification. Réessayez ou contactez l'assistance.","Espace disque insuffisant. Choisissez un autre dossier ou libérez de l'espace.","Ce dossier est protégé en écriture. Choisissez un autre emplacement.","Impossible de terminer. Fermez le jeu et réessayez.","Mise en pause…","Enregistrement de la progression…","Rensarel est lancé. Bon voyage !","Choisissez le dossier d'installation de Rensarel.","Sélectionnez Installer pour préparer ce dossier.","Ouvrez rensarel.example dans votre navigateur."}},
  {"it",new string[] {"Sito web ↗","Crea un account ↗","RIPARA","Cambia cartella","PAUSA","GIOCA","RIPROVA","RIPRENDI","INSTALLA E GIOCA","Ricerca aggiornamenti…","Verifica dei file di gioco…","Download di Rensarel…","Verifica del download…","Tutto pronto. I Tre Regni ti aspettano.","Rensarel è pronto per l'installazione.","Preparati alla prossima avventura.","La tua storia\ninizia qui.","Forgia il tuo equipaggiamento. Trova la tua gilda.\nConquista il tuo posto nei Tre Regni.","PROGRESSIONE DIFFICILE  /  ARENE PvP  /  PROFESSIONI"," file"," · Download ripristinabile","Cartella: ","Download in pausa. Puoi riprenderlo quando vuoi.","Chiudi Rensarel prima di aggiornare o riparare.","Connessione non riuscita. Controlla la connessione e riprova.","Aggiornamento non verificato. Riprova o contatta l'assistenza.","Spazio insufficiente. Scegli un'altra cartella o libera spazio.","Impossibile scrivere nella cartella. Scegli un'altra posizione.","Operazione non completata. Chiudi il gioco e riprova.","Pausa in corso…","Salvataggio del download…","Rensarel è aperto. Buon viaggio!","Scegli la cartella di installazione di Rensarel.","Seleziona Installa per preparare questa cartella.","Apri rensarel.example nel browser."}},
  {"pt",new string[] {"Site ↗","Criar uma conta ↗","REPARAR","Mudar pasta","PAUSAR","JOGAR","TENTAR NOVAMENTE","CONTINUAR","INSTALAR E JOGAR","A procurar atualizações…","A verificar os ficheiros do jogo…","A transferir Rensarel…","A verificar a transferência…","Tudo pronto. Os Três Reinos esperam por ti.","Rensarel está pronto para instalar.","Prepara a tua próxima aventura.","A tua história\ncomeça aqui.","Forja o teu equipamento. Encontra a tua guilda.\nConquista o teu lugar entre os Três Reinos.","PROGRESSÃO DIFÍCIL  /  ARENAS PvP  /  PROFISSÕES"," ficheiros"," · Transferência retomável","Pasta: ","Transferência em pausa. Podes continuar quando quiseres.","Fecha Rensarel antes de atualizar ou reparar.","Não foi possível ligar. Verifica a ligação e tenta novamente.","A atualização não passou a verificação. Tenta novamente ou contacta o suporte.","Espaço insuficiente. Escolhe outra pasta ou liberta espaço.","Não é possível escrever nesta pasta. Escolhe outra localização.","Não foi possível concluir. Fecha o jogo e tenta novamente.","A pausar…","A guardar o progresso…","Rensarel está aberto. Boa viagem!","Escolhe a pasta de instalação de Rensarel.","Seleciona Instalar para preparar esta pasta.","Abre rensarel.example no navegador."}},
  {"pl",new string[] {"Strona ↗","Utwórz konto ↗","NAPRAW","Zmień folder","WSTRZYMAJ","GRAJ","PONÓW","WZNÓW","ZAINSTALUJ","Sprawdzanie aktualizacji…","Sprawdzanie plików gry…","Pobieranie Rensarel…","Weryfikacja pobierania…","Wszystko gotowe. Trzy Królestwa czekają.","Rensarel jest gotowy do instalacji.","Przygotuj się na kolejną przygodę.","Twoja historia\nzaczyna się tutaj.","Wykuj swój ekwipunek. Znajdź gildię.\nZdobądź swoje miejsce w Trzech Królestwach.","TRUDNA PROGRESJA  /  ARENY PvP  /  PROFESJE"," plików"," · Pobieranie z wznawianiem","Folder: ","Pobieranie wstrzymane. Możesz je wznowić w dowolnej chwili.","Zamknij Rensarel przed aktualizacją lub naprawą.","Nie udało się połączyć. Sprawdź połączenie i ponów próbę.","Aktualizacja nie przeszła weryfikacji. Ponów próbę lub skontaktuj się z pomocą.","Za mało miejsca. Wybierz inny folder lub zwolnij miejsce.","Nie można zapisać w tym folderze. Wybierz inną lokalizację.","Nie udało się zakończyć. Zamknij grę i ponów próbę.","Wstrzymywanie…","Zapisywanie postępu…","Rensarel jest uruchomiony. Udanej przygody!","Wybierz folder instalacji Rensarel.","Wybierz Zainstaluj, aby przygotować ten folder.","Otwórz rensarel.example w przeglądarce."}},
  {"ro",new string[] {"Site web ↗","Creează un cont ↗","REPARĂ","Schimbă folderul","PAUZĂ","JOACĂ","REÎNCEARCĂ","REIA","INSTALEAZĂ","Se caută actualizări…","Se verifică fișierele jocului…","Se descarcă Rensarel…","Se verifică descărcarea…","Totul este gata. Cele Trei Regate te așteaptă.","Rensarel este gata de instalare.","Pregătește următoarea aventură.","Povestea ta\nîncepe aici.","Făurește-ți echipamentul. Găsește-ți breasla.\nCâștigă-ți locul în cele Trei Regate.","PROGRESIE DIFICILĂ  /  ARENE PvP  /  PROFESII"," fișiere"," · Descărcare cu reluare","Folder: ","Descărcare întreruptă. Poți continua oricând.","Închide Rensarel înainte de actualizare sau reparare.","Conectare eșuată. Verifică conexiunea și reîncearcă.","Actualizarea nu a trecut verificarea. Reîncearcă sau contactează asistența.","Spațiu insuficient. Alege alt folder sau eliberează spațiu.","Nu se poate scrie în acest folder. Alege altă locație.","Operația nu s-a încheiat. Închide jocul și reîncearcă.","Se întrerupe…","Se salvează progresul…","Rensarel rulează. Aventură plăcută!","Alege folderul de instalare Rensarel.","Selectează Instalează pentru a pregăti acest folder.","Deschide rensarel.example în browser."}},
  {"tr",new string[] {"Web sitesi ↗","Hesap oluştur ↗","ONAR","Klasörü değiştir","DURAKLAT","OYNA","TEKRAR DENE","DEVAM ET","YÜKLE VE OYNA","Güncellemeler denetleniyor…","Oyun dosyaları denetleniyor…","Rensarel indiriliyor…","İndirme doğrulanıyor…","Her şey hazır. Üç Krallık seni bekliyor.","Rensarel kurulmaya hazır.","Yeni macerana hazırlan.","Hikâyen\nburada başlıyor.","Ekipmanını döv. Loncanı bul.\nÜç Krallık'ta yerini kazan.","ZOR İLERLEME  /  PvP ARENALARI  /  MESLEKLER"," dosya"," · İndirmeye devam edilebilir","Klasör: ","İndirme duraklatıldı. İstediğin zaman devam edebilirsin.","Güncellemeden veya onarmadan önce Rensarel'ı kapat.","Bağlantı kurulamadı. Bağlantını kontrol edip tekrar dene.","Güncelleme doğrulanamadı. Tekrar dene veya destekle iletişime geç.","Yeterli alan yok. Başka bir klasör seç veya yer aç.","Bu klasöre yazılamıyor. Başka bir konum seç.","İşlem tamamlanamadı. Oyunu kapatıp tekrar dene.","Duraklatılıyor…","İndirme ilerlemesi kaydediliyor…","Rensarel çalışıyor. İyi maceralar!","Rensarel kurulum klasörünü seç.","Bu klasörü hazırlamak için Yükle'yi seç.","Tarayıcında rensarel.example adresini aç."}},
  {"cs",new string[] {"Web ↗","Vytvořit účet ↗","OPRAVIT","Změnit složku","POZASTAVIT","HRÁT","ZKUSIT ZNOVU","POKRAČOVAT","NAINSTALOVAT","Hledání aktualizací…","Kontrola herních souborů…","Stahování Rensarel…","Ověřování stažených souborů…","Vše připraveno. Tři království čekají.","Rensarel je připraven k instalaci.","Připrav se na další dobrodružství.","Tvůj příběh\nzačíná tady.","Vykuj si vybavení. Najdi svůj cech.\nZískej své místo ve Třech královstvích.","NÁROČNÝ POSTUP  /  PvP ARÉNY  /  PROFESE"," souborů"," · Stahování lze obnovit","Složka: ","Stahování pozastaveno. Můžeš kdykoli pokračovat.","Před aktualizací nebo opravou zavři Rensarel.","Připojení selhalo. Zkontroluj připojení a zkus to znovu.","Aktualizace neprošla ověřením. Zkus to znovu nebo kontaktuj podporu.","Nedostatek místa. Vyber jinou složku nebo uvolni místo.","Do této složky nelze zapisovat. Vyber jiné umístění.","Operaci nelze dokončit. Zavři hru a zkus to znovu.","Pozastavování…","Ukládání průběhu stahování…","Rensarel běží. Šťastnou cestu!","Vyber instalační složku Rensarel.","Vyber Nainstalovat a připrav tuto složku.","Otevři rensarel.example v prohlížeči."}},
  {"da",new string[] {"Hjemmeside ↗","Opret konto ↗","REPARER","Skift mappe","PAUSE","SPIL","PRØV IGEN","FORTSÆT","INSTALLER OG SPIL","Søger efter opdateringer…","Kontrollerer spilfiler…","Downloader Rensarel…","Bekræfter download…","Alt er klart. De Tre Riger venter.","Rensarel er klar til installation.","Gør klar til dit næste eventyr.","Din historie\nbegynder her.","Smed dit udstyr. Find din guild.\nVind din plads i De Tre Riger.","KRÆVENDE FREMSKRIDT  /  PvP-ARENAER  /  FAG"," filer"," · Download kan genoptages","Mappe: ","Download sat på pause. Fortsæt når du vil.","Luk Rensarel før opdatering eller reparation.","Kunne ikke forbinde. Tjek forbindelsen og prøv igen.","Opdateringen kunne ikke bekræftes. Prøv igen eller kontakt support.","Ikke nok diskplads. Vælg en anden mappe eller frigør plads.","Der kan ikke skrives til mappen. Vælg en anden placering.","Kunne ikke fuldføre. Luk spillet og prøv igen.","Sætter på pause…","Gemmer downloadstatus…","Rensarel kører. God rejse!","Vælg installationsmappen til Rensarel.","Vælg Installer for at klargøre mappen.","Åbn rensarel.example i din browser."}},
  {"nl",new string[] {"Website ↗","Account aanmaken ↗","HERSTELLEN","Map wijzigen","PAUZEREN","SPELEN","OPNIEUW","HERVATTEN","INSTALLEREN","Zoeken naar updates…","Spelbestanden controleren…","Rensarel downloaden…","Download controleren…","Alles klaar. De Drie Koninkrijken wachten.","Rensarel is klaar om te installeren.","Bereid je volgende avontuur voor.","Jouw verhaal\nbegint hier.","Smeed je uitrusting. Vind je gilde.\nVerdien je plek in de Drie Koninkrijken.","UITDAGENDE PROGRESSIE  /  PvP-ARENA'S  /  BEROEPEN"," bestanden"," · Download hervatbaar","Map: ","Download gepauzeerd. Je kunt op elk moment doorgaan.","Sluit Rensarel voordat je bijwerkt of herstelt.","Verbinding mislukt. Controleer je verbinding en probeer opnieuw.","De update is niet goedgekeurd. Probeer opnieuw of neem contact op met support.","Onvoldoende ruimte. Kies een andere map of maak ruimte vrij.","Deze map is niet beschrijfbaar. Kies een andere locatie.","Bewerking mislukt. Sluit het spel en probeer opnieuw.","Pauzeren…","Downloadvoortgang opslaan…","Rensarel is gestart. Goede reis!","Kies de installatiemap voor Rensarel.","Kies Installeren om deze map voor te bereiden.","Open rensarel.example in je browser."}},
  {"el",new string[] {"Ιστότοπος ↗","Δημιουργία λογαριασμού ↗","ΕΠΙΔΙΟΡΘΩΣΗ","Αλλαγή φακέλου","ΠΑΥΣΗ","ΠΑΙΞΕ","ΞΑΝΑΔΟΚΙΜΑΣΕ","ΣΥΝΕΧΕΙΑ","ΕΓΚΑΤΑΣΤΑΣΗ","Έλεγχος ενημερώσεων…","Έλεγχος αρχείων παιχνιδιού…","Λήψη του Rensarel…","Επαλήθευση λήψης…","Όλα έτοιμα. Τα Τρία Βασίλεια σε περιμένουν.","Το Rensarel είναι έτοιμο για εγκατάσταση.","Ετοιμάσου για την επόμενη περιπέτειά σου.","Η ιστορία σου\nξεκινά εδώ.","Σφυρηλάτησε τον εξοπλισμό σου. Βρες τη συντεχνία σου.\nΚέρδισε τη θέση σου στα Τρία Βασίλεια.","ΔΥΣΚΟΛΗ ΠΡΟΟΔΟΣ  /  ΑΡΕΝΕΣ PvP  /  ΕΠΑΓΓΕΛΜΑΤΑ"," αρχεία"," · Η λήψη συνεχίζεται αργότερα","Φάκελος: ","Η λήψη διακόπηκε προσωρινά. Συνέχισε όποτε θέλεις.","Κλείσε το Rensarel πριν από ενημέρωση ή επιδιόρθωση.","Αποτυχία σύνδεσης. Έλεγξε τη σύνδεσή σου και ξαναδοκίμασε.","Η ενημέρωση δεν επαληθεύτηκε. Ξαναδοκίμασε ή επικοινώνησε με την υποστήριξη.","Ανεπαρκής χώρος. Διάλεξε άλλο φάκελο ή ελευθέρωσε χώρο.","Δεν επιτρέπεται εγγραφή στον φάκελο. Διάλεξε άλλη τοποθεσία.","Αδυναμία ολοκλήρωσης. Κλείσε το παιχνίδι και ξαναδοκίμασε.","Παύση…","Αποθήκευση προόδου λήψης…","Το Rensarel λειτουργεί. Καλή περιπέτεια!","Επίλεξε φάκελο εγκατάστασης του Rensarel.","Επίλεξε Εγκατάσταση για προετοιμασία του φακέλου.","Άνοιξε το rensarel.example στο πρόγραμμα περιήγησης."}},
  {"hu",new string[] {"Weboldal ↗","Fiók létrehozása ↗","JAVÍTÁS","Mappa váltása","SZÜNET","JÁTÉK","ÚJRA","FOLYTATÁS","TELEPÍTÉS","Frissítések keresése…","Játékfájlok ellenőrzése…","Rensarel letöltése…","Letöltés ellenőrzése…","Minden készen áll. A Három Királyság vár.","A Rensarel telepítésre kész.","Készülj a következő kalandodra.","A történeted\nitt kezdődik.","Kovácsold meg felszerelésed. Találd meg céhed.\nÉrdemeld ki helyed a Három Királyságban.","NEHÉZ FEJLŐDÉS  /  PvP ARÉNÁK  /  SZAKMÁK"," fájl"," · Folytatható letöltés","Mappa: ","A letöltés szünetel. Bármikor folytathatod.","Frissítés vagy javítás előtt zárd be a Rensarelot.","Nem sikerült csatlakozni. Ellenőrizd a kapcsolatot, és próbáld újra.","A frissítés ellenőrzése sikertelen. Próbáld újra, vagy fordulj a támogatáshoz.","Nincs elég tárhely. Válassz másik mappát, vagy szabadíts fel helyet.","A mappa nem írható. Válassz másik helyet.","A művelet sikertelen. Zárd be a játékot, és próbáld újra.","Szüneteltetés…","Letöltési állapot mentése…","A Rensarel fut. Jó utat!","Válaszd ki a Rensarel telepítési mappáját.","Válaszd a Telepítést a mappa előkészítéséhez.","Nyisd meg a rensarel.example oldalt a böngészőben."}},
  {"ru",new string[] {"Сайт ↗","Создать аккаунт ↗","ВОССТАНОВИТЬ","Выбрать папку","ПАУЗА","ИГРАТЬ","ПОВТОРИТЬ","ПРОДОЛЖИТЬ","УСТАНОВИТЬ","Поиск обновлений…","Проверка файлов игры…","Загрузка Rensarel…","Проверка загрузки…","Всё готово. Три Королевства ждут тебя.","Rensarel готов к установке.","Подготовься к новому приключению.","Твоя история\nначинается здесь.","Создай снаряжение. Найди свою гильдию.\nЗавоюй своё место в Трёх Королевствах.","СЛОЖНОЕ РАЗВИТИЕ  /  PvP-АРЕНЫ  /  ПРОФЕССИИ"," файлов"," · Загрузку можно продолжить","Папка: ","Загрузка приостановлена. Продолжи в любое время.","Закрой Rensarel перед обновлением или восстановлением.","Не удалось подключиться. Проверь соединение и повтори попытку.","Обновление не прошло проверку. Повтори попытку или обратись в поддержку.","Недостаточно места. Выбери другую папку или освободи место.","Нет доступа для записи. Выбери другую папку.","Не удалось завершить операцию. Закрой игру и повтори попытку.","Приостановка…","Сохранение хода загрузки…","Rensarel запущен. Приятного приключения!","Выбери папку для установки Rensarel.","Нажми «Установить», чтобы подготовить эту папку.","Открой rensarel.example в браузере."}}
 };
 /// <summary>
 /// Resolves a setting to a supported code. auto, null or empty use the current UI culture's
 /// two-letter name, and anything not found in Codes falls back to en. The comparison is exact, so
 /// DE or de-DE also yield en. Example: auto on a Japanese UI gives ja, which is not listed, so en.
 /// </summary>
 public static string Effective(string setting) {string c=setting=="auto"||string.IsNullOrEmpty(setting)?CultureInfo.CurrentUICulture.TwoLetterISOLanguageName:setting;return Array.IndexOf(Codes,c)>=0?c:"en";}
 /// <summary>
 /// Returns the es argument for Spanish. Otherwise it finds en's position in Keys and returns that
 /// column of the language's row; English, which has no row, or an en string missing from Keys
 /// returns en unchanged. Example: setting fr with en PLAY finds index 5 and returns JOUER.
 /// </summary>
 public static string Translate(string setting,string es,string en){string c=Effective(setting);if(c=="es")return es;string[] table;int index=Array.IndexOf(Keys,en);return Texts.TryGetValue(c,out table)&&index>=0?table[index]:en;}
 /// <summary>
 /// Throws InvalidOperationException naming the first language whose row length differs from Keys,
 /// or on any null, empty or whitespace-only entry. Leading spaces such as in " files" pass. Keys,
 /// Codes and Names are not checked, and a code in Codes that lacks a row is not reported.
 /// </summary>
 public static void Validate(){foreach(var language in Texts){if(language.Value.Length!=Keys.Length)throw new InvalidOperationException("Language rows: "+language.Key);foreach(string text in language.Value)if(String.IsNullOrWhiteSpace(text))throw new InvalidOperationException("Empty translation");}}
}
/// <summary>
/// Serves update requests from files on disk with no network traffic. Only three path shapes are
/// answered; anything unexpected throws instead of producing an error status, so the calling
/// HttpClient sees an exception rather than a 404 or 400 response.
/// </summary>
public sealed class OfflinePayloadHandler:HttpMessageHandler {
 /// <summary>
 /// Absolute folder holding manifest.json, manifest.sig and the blobs subfolder.
 /// </summary>
 private readonly string root;
 /// <summary>
 /// Defaults to datos\client under the application's base directory.
 /// </summary>
 public OfflinePayloadHandler():this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"datos","client")){}
 /// <summary>
 /// Makes the path absolute before Integrity.RejectReparse checks it; an exception from that check
 /// propagates, so no handler is created for a rejected folder.
 /// </summary>
 public OfflinePayloadHandler(string payload) {root=Path.GetFullPath(payload);Integrity.RejectReparse(root);}
 /// <summary>
 /// All work happens synchronously and a completed task is returned. The response body is the
 /// still-open file, which is read only when the caller consumes the content.
 /// </summary>
 protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,System.Threading.CancellationToken token){
  // Stops before any file is touched if cancellation was already requested.
  token.ThrowIfCancellationRequested();
  // GetLeftPart(Authority) gives the scheme, host and any non-default port, so the request must
  // address exactly UpdateEngine.Origin; a non-GET method or any query string is rejected.
  if(request.Method!=HttpMethod.Get||request.RequestUri.GetLeftPart(UriPartial.Authority)!=UpdateEngine.Origin||request.RequestUri.Query.Length!=0)throw new InvalidDataException("Invalid offline request");
  // AbsolutePath excludes the query and fragment and keeps percent-encoding, so the comparisons
  // below see the path exactly as encoded.
  string requestPath=request.RequestUri.AbsolutePath, rel;
  // Maps the URL to a relative file name. Blob names must be exactly 64 lowercase hex characters,
  // so uppercase hex, extra segments or any other characters never reach the file system. Example:
  // /client/blobs/ followed by 64 hex digits becomes blobs/ followed by those digits.
  if(requestPath=="/client/manifest.json")rel="manifest.json";else if(requestPath=="/client/manifest.sig")rel="manifest.sig";else if(Regex.IsMatch(requestPath,"^/client/blobs/[a-f0-9]{64}$"))rel=requestPath.Substring("/client/".Length);else throw new InvalidDataException("Invalid offline path");
  // The full path comes from Integrity.Target for root and rel. An absent file throws IOException
  // with the message OFFLINE_PAYLOAD_REQUIRED instead of returning a not-found status.
  string target=Integrity.Target(root,rel);if(!File.Exists(target))throw new IOException("OFFLINE_PAYLOAD_REQUIRED");
  // FileShare.Read lets other readers open the same file while it is served but refuses writers
  // for as long as the stream stays open.
  FileStream stream=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read);HttpResponseMessage response;
  // The finally block disposes the stream only when something fails before the response takes it
  // over.
  try {
   // Accepts either no Range header or exactly one open-ended bytes range such as bytes=400-.
   // Suffix ranges like bytes=-500, closed ranges, several ranges, other units and a start at or
   // beyond the end all throw. A zero-length file can therefore only be fetched without a Range
   // header.
   long length=stream.Length,start=0;if(request.Headers.Range!=null){var ranges=request.Headers.Range.Ranges;if(request.Headers.Range.Unit!="bytes"||ranges.Count!=1)throw new InvalidDataException("Invalid range");foreach(var item in ranges){if(item.From==null||item.To!=null||item.From.Value<0||item.From.Value>=length)throw new InvalidDataException("Invalid range");start=item.From.Value;}}
   // A start of zero, including bytes=0-, gives 200 with no Content-Range. Example: a 1000-byte
   // file requested with bytes=400- yields 206, Content-Length 600 and Content-Range bytes
   // 400-999/1000. Setting stream to null hands it to the StreamContent, read in 131072-byte
   // buffers, so the finally block leaves it open.
   stream.Position=start;response=new HttpResponseMessage(start>0?System.Net.HttpStatusCode.PartialContent:System.Net.HttpStatusCode.OK);response.Content=new StreamContent(stream,131072);response.Content.Headers.ContentLength=length-start;if(start>0)response.Content.Headers.ContentRange=new ContentRangeHeaderValue(start,length-1,length);stream=null;return System.Threading.Tasks.Task.FromResult(response);
  } finally {if(stream!=null)stream.Dispose();}
 }
}
}
