/*
 * Holds the software's terms of use as ten string constants, one per interface language, and
 * returns the one matching a numeric language index. Text reads Loc.CurrentIndex on every access
 * and passes it to Get. Get's switch maps 0 through 9 onto the constants and falls back to the
 * English text for any other number. Nothing is cached or mutated here, so the only changing input
 * is the index Text reads at the moment it is called. Surum is a separate constant, and no member
 * here ties it to the texts.
 */
namespace RentaZa.Panel;

/// <summary>
/// Kullanım Koşulları — TÜM diller.
/// </summary>
public static class TermsText
{
    /// <summary>
    /// Version tag for the terms, kept apart from the ten texts. Each text prints its own
    /// effective-date line, and none of those lines is derived from this value, so a new edition
    /// means changing this constant and every text's date line by hand. Because it is const rather
    /// than static readonly, assemblies that reference it take its value when they are built.
    /// Changing it therefore also means rebuilding them.
    /// </summary>
    public const string Surum = "2026-09-20";

    /// <summary>
    /// Expression-bodied, so it is re-evaluated on every read rather than stored. If the current
    /// index changes between two reads, the second read returns the other language's text. The
    /// result is whatever Get returns for that number, so an index this class does not recognise
    /// yields the English text rather than null or an exception. Callers that want the text for a
    /// specific language regardless of the current setting should call Get directly with that
    /// index.
    /// </summary>
    public static string Text => Get(Loc.CurrentIndex);

    /// <summary>
    /// Turkish text, mapped to index 0 in Get. Unlike the other languages it is a raw string
    /// literal. Each content line is indented by the same four spaces as the closing delimiter, and
    /// the language strips exactly that common indentation, so every line starts at column zero in
    /// the resulting string. Any line indented less than the closing quotes is an error, so edits
    /// must keep that margin. The line breaks are the ones stored in the source file, not explicit
    /// escapes like those in the other constants. The newline just before the closing quotes is not
    /// part of the value, so the text ends without a trailing break.
    /// </summary>
    public const string Tr = """
    RENTAZA KULLANIM KOŞULLARI

    Yürürlük tarihi: 20.09.2026

    1. GENEL HÜKÜMLER VE KAPSAM

    RentaZa, iki bilgisayarın internet üzerinden birbirine bağlanarak uzaktan yönetilmesine
    olanak tanıyan bir yazılımdır. Bu belge (bundan sonra "Koşullar"), RentaZa yazılımının
    (bundan sonra "Yazılım") kullanımını düzenler ve Yazılımı geliştiren Contoso Yazılım
    A.Ş. (bundan sonra "Taldavo") ile Yazılımı kullanan kişi (bundan
    sonra "Kullanıcı") arasındaki ilişkinin çerçevesini belirler.

    Yazılımı kurmanız, çalıştırmanız veya herhangi bir biçimde kullanmanız, bu Koşulları
    okuduğunuz ve tümünü kabul ettiğiniz anlamına gelir. Koşulları kabul etmiyorsanız Yazılımı
    kullanmamanız gerekir. Taldavo bu Koşulları güncelleyebilir; güncel metin uygulamada ve
    remoteapp.example'da yayımlanır. Ücretli dönemde kazanılmış paket hakları o dönemin sonuna kadar
    saklıdır (bkz. madde 4).


    2. TANIMLAR

    Cihaz: Yazılımın kurulu olduğu bilgisayar.
    Oturum: İki cihaz arasında kurulan uzaktan erişim bağlantısı.
    Erişim Bilgileri: Bir cihaza bağlanmak için kullanılan kimlik numarası ve erişim şifresi.
    Kullanıcı: Yazılımı kendi cihazında çalıştıran veya başka bir cihaza bağlanan kişi.


    3. FİKRİ MÜLKİYET

    Yazılıma ilişkin tüm haklar Taldavo'a aittir. Yazılım; yürürlükteki fikri mülkiyet
    mevzuatı ile korunmaktadır. Kullanıcı; Yazılımı yalnızca Taldavo tarafından sunulan
    biçimiyle kullanabilir. Yazılımın kaynak koduna dönüştürülmesi, parçalarına ayrılması,
    üzerinde değişiklik yapılması, çoğaltılması, kiralanması, satılması, üçüncü kişilere
    devredilmesi veya Taldavo'un yazılı izni olmadan yeniden dağıtılması yasaktır. Bu
    yükümlülüklerin ihlali, hukuki ve cezai sorumluluk doğurur.


    4. HESAP TÜRLERİ VE LİSANS

    Taldavo, Yazılımı belirli bir süre veya kapsamda ücretsiz deneme amacıyla kullanıma
    açabilir. Deneme kullanımı; süre, eşzamanlı bağlantı sayısı ya da belirli özellikler
    bakımından sınırlandırılabilir. Taldavo, deneme kullanımını önceden bildirimde bulunmaksızın
    değiştirme, sonlandırma veya ücretli hâle getirme hakkını saklı tutar.

    Ücretli lisans/üyelik edinen Kullanıcılar, lisansları geçerli olduğu sürece Yazılımın
    kendilerine tanınan özelliklerinden yararlanır. Lisans, yalnızca Kullanıcıya tanınmış olup
    üçüncü kişilere devredilemez. Kullanıcı; hesabına ait giriş bilgilerinin güvenliğinden ve
    bu bilgilerle gerçekleştirilen her türlü işlemden sorumludur.

    Deneme süresi, eşzamanlı giden bağlantı sayısı, kayıtlı cihaz listesi ve koltuk
    (kullanıcı) adedi gibi nicel sınırlar bu belgede sabitlenmez. Güncel sınırlar ve fiyatlar
    RentaZa uygulamasında ve remoteapp.example üzerindeki paket sayfasında yayımlanır. Satın alınan
    bir ücretli dönemin hakkı, sipariş anında geçerli olan pakettir; o süre dolana kadar
    Taldavo bu hakkı geriye dönük daraltmaz. Yeni sınırlar ve fiyatlar yeni siparişlerde ve
    yenilemede uygulanır. Taldavo nicel sınırları ve fiyatı önceden duyurarak değiştirebilir.


    5. BAĞLANTININ KURULMASI VE İŞLEYİŞ

    Bir cihaza uzaktan erişim, ancak o cihaza ait Erişim Bilgileri'nin karşı tarafa iletilmesi
    ve bağlantının onaylanmasıyla mümkündür. Erişim Bilgileri'ni paylaşan Kullanıcı, karşı
    tarafa cihazı üzerinde işlem yapma yetkisi vermiş sayılır. Bu nedenle Erişim Bilgileri'nin
    yalnızca güvenilen kişilerle paylaşılması Kullanıcının sorumluluğundadır.

    Bağlantının sürebilmesi için her iki cihazda da Yazılımın çalışıyor ve internet
    bağlantısının etkin olması gerekir. Taraflardan herhangi biri Yazılımı kapattığında veya
    internet bağlantısı kesildiğinde oturum sona erer.


    6. VERİ GÜVENLİĞİ VE GİZLİLİK

    Yazılım, bir oturum boyunca taraflar arasında aktarılan ekran görüntüsü, klavye ve fare
    hareketleri, ses ve dosya verilerini uçtan uca şifreler. Bu içerik yalnızca bağlantının iki
    ucunda çözülebilir; aracı sunucu bu verileri göremez, saklamaz ya da üçüncü kişilerle
    paylaşmaz.

    Taldavo; hizmetin sürdürülmesi, lisans denetimi, güvenlik ve kötüye kullanımın önlenmesi
    amacıyla cihaz kimliğini, donanım bileşenlerine dair tanımlayıcı bilgileri, bağlantı tarih
    ve sürelerini ve bağlantı olaylarını kaydedebilir. Üyelik sırasında verilen kişisel bilgiler
    (örneğin e-posta adresi ve ad) üyelik işlemlerinin yürütülmesi için kullanılır; parolalar
    geri döndürülemez biçimde saklanır. Kişisel verileriniz, 6698 sayılı Kişisel Verilerin
    Korunması Kanunu (KVKK) kapsamında işlenir; bu kapsamdaki KVKK Aydınlatma Metni ayrıca
    yayımlanır.


    7. KULLANICININ YÜKÜMLÜLÜKLERİ

    Kullanıcı, cihazına uzaktan erişim izni verdiğinde, karşı tarafın verilen yetki kapsamında
    cihaz üzerinde geniş bir işlem yetkisine sahip olacağını bilir ve kabul eder. Bu yetki;
    cihaza dosya aktarmayı, cihazdan dosya almayı, program kurup kaldırmayı, cihazın internet
    bağlantısını kullanmayı ve cihazda saklı veriler üzerinde işlem yapmayı içerebilir. Açık
    oturumu kapatılmadan bırakılmış çevrimiçi hesaplara erişim de bu yetki kapsamında
    gerçekleşebilir.

    Bu nedenle Kullanıcı; yalnızca tanıdığı ve güvendiği kişilere erişim izni vermek, erişim
    izni vermeden önce gerekli güvenlik önlemlerini almak ve Erişim Bilgileri'ni korumakla
    yükümlüdür. Yazılımın güvenli kullanımına ilişkin sorumluluk tümüyle Kullanıcıya aittir.


    8. SORUMLULUĞUN SINIRLANDIRILMASI

    Yazılım "olduğu gibi" sunulmaktadır. İnternet bağlantısının bulunmaması, yetersiz olması ya
    da başka herhangi bir teknik nedenle Yazılımın kullanılamaması hâlinde Taldavo sorumlu
    tutulamaz; internet erişiminin sağlanması Kullanıcının sorumluluğundadır.

    Yazılımın herhangi bir donanım veya yazılım uyumsuzluğu nedeniyle çalışmaması ya da Yazılımın
    kullanımı sırasında cihazda veya cihazdaki verilerde meydana gelebilecek zarar, kayıp, kâr
    mahrumiyeti veya bozulmalardan Taldavo sorumlu değildir. Bu tür zararların tazmini talep
    edilemez. Yazılımın kullanımından doğabilecek tüm riskler Kullanıcıya aittir.


    9. ERİŞİMİN KISITLANMASI

    Taldavo, uygun görmediği kullanımları engellemek amacıyla bir Kullanıcının kaydını
    kaldırabilir veya cihazının hizmete erişimini sınırlayabilir. Bu kapsamda belirli bir IP
    aralığından ya da belirli donanım özelliklerine sahip cihazlardan gelen erişim
    engellenebilir. Kullanıcı, bu tür bir kısıtlama nedeniyle herhangi bir hak veya tazminat
    talebinde bulunamaz.


    10. YÜRÜRLÜK

    Bu Koşullar, Yazılımın kullanılmaya başlanmasıyla birlikte Kullanıcı bakımından bağlayıcı
    hâle gelir ve kullanım devam ettiği sürece geçerliliğini korur. Koşulların herhangi bir
    maddesinin geçersiz sayılması, diğer maddelerin geçerliliğini etkilemez.


    İLETİŞİM

    Contoso Yazılım A.Ş.
    E-posta: info@contoso.example
    """;

    /// <summary>
    /// English text and the fallback for any index outside 0 to 9, so it is the one shown when the
    /// language number is not recognised. It is built from adjacent string literals joined with
    /// plus. Since every piece is a constant, the whole expression is a single constant string with
    /// no joining at run time. Line breaks are explicit \n escapes: a heading is followed by \n\n,
    /// and a section closes with \n\n\n before the next heading. Quotation marks inside the prose
    /// are escaped as \" because these are ordinary double-quoted literals.
    /// </summary>
    public const string En =
        "RENTAZA TERMS OF USE\n\n" +
        "Effective date: 20.09.2026\n\n" +
        "1. GENERAL PROVISIONS AND SCOPE\n\n" +
        "RentaZa is software that enables two computers to connect over the internet for remote\n" +
        "management. This document (hereinafter the \"Terms\") governs the use of the RentaZa software\n" +
        "(hereinafter the \"Software\") and defines the relationship between Contoso Yazılım\n" +
        "A.Ş. (hereinafter \"Taldavo\"), the developer of the Software, and the\n" +
        "person using the Software (hereinafter the \"User\").\n\n" +
        "Installing, running, or using the Software in any manner means that you have read and\n" +
        "accepted all of these Terms. If you do not accept the Terms, you must not use the Software.\n" +
        "Taldavo may update these Terms; the current version is published in the application and at\n" +
        "remoteapp.example. Package rights acquired for a paid period remain valid until the end of that\n" +
        "period (see Section 4).\n\n\n" +

        "2. DEFINITIONS\n\n" +
        "Device: The computer on which the Software is installed.\n" +
        "Session: A remote access connection established between two devices.\n" +
        "Access Credentials: The ID number and access password used to connect to a device.\n" +
        "User: Any person running the Software on their own device or connecting to another device.\n\n\n" +

        "3. INTELLECTUAL PROPERTY\n\n" +
        "All rights to the Software belong to Taldavo. The Software is protected under applicable\n" +
        "intellectual property laws. The User may use the Software only in the form provided by\n" +
        "Taldavo. Decompiling, disassembling, modifying, copying, renting, selling, transferring to\n" +
        "third parties, or redistributing the Software without written permission from Taldavo is\n" +
        "strictly prohibited. Violation of these obligations entails civil and criminal liability.\n\n\n" +

        "4. ACCOUNT TYPES AND LICENSE\n\n" +
        "Taldavo may make the Software available for a free trial for a limited period or scope.\n" +
        "Trial use may be restricted in terms of duration, concurrent connections, or specific\n" +
        "features. Taldavo reserves the right to modify, terminate, or convert trial use into a paid\n" +
        "service without prior notice.\n\n" +
        "Users who acquire a paid license/membership benefit from the features granted to them for as\n" +
        "long as their license remains valid. The license is granted solely to the User and may not\n" +
        "be transferred to third parties. The User is responsible for the security of their account\n" +
        "credentials and for all actions performed using those credentials.\n\n" +
        "Quantitative limits such as trial duration, number of concurrent outgoing connections, saved\n" +
        "device list size, and seat (user) count are not fixed in this document. Current limits and\n" +
        "pricing are published in the RentaZa application and on the packages page at remoteapp.example.\n" +
        "Purchased paid-period entitlements remain as ordered until the end of that term; Taldavo does\n" +
        "not retroactively reduce them. New limits and pricing apply to new orders and renewals.\n\n\n" +

        "5. ESTABLISHING AND OPERATING A CONNECTION\n\n" +
        "Remote access to a device is possible only when that device's Access Credentials are shared\n" +
        "with the other party and the connection is authorized. A User who shares Access Credentials\n" +
        "is deemed to have authorized the other party to operate on their device. Therefore, sharing\n" +
        "Access Credentials only with trusted individuals is the User's sole responsibility.\n\n" +
        "For a connection to continue, the Software must be running and an active internet connection\n" +
        "must be present on both devices. When either party closes the Software or the internet\n" +
        "connection is lost, the session ends.\n\n\n" +

        "6. DATA SECURITY AND PRIVACY\n\n" +
        "During a session, the Software encrypts screen video, keyboard and mouse input, audio, and\n" +
        "file transfers end-to-end between the peers. This content can be decrypted only at the two\n" +
        "endpoints of the connection; the relay server cannot view, store, or share this data with\n" +
        "third parties.\n\n" +
        "To maintain the service, verify licenses, ensure security, and prevent abuse, Taldavo may\n" +
        "record the device identifier, hardware identifiers, connection timestamps and durations, and\n" +
        "connection events. Personal data provided during registration (such as email address and\n" +
        "name) is used to manage membership; passwords are stored in an irreversible hashed form.\n\n\n" +

        "7. USER OBLIGATIONS\n\n" +
        "When granting remote access to a device, the User acknowledges and accepts that the remote\n" +
        "party will have broad operational authority on the device within the granted scope, including\n" +
        "transferring files, installing or removing programs, using the device's internet connection,\n" +
        "and accessing open accounts or stored data.\n\n" +
        "Therefore, the User is obligated to grant access only to known and trusted individuals, take\n" +
        "necessary security precautions beforehand, and safeguard their Access Credentials. Full\n" +
        "responsibility for the safe use of the Software lies with the User.\n\n\n" +

        "8. LIMITATION OF LIABILITY\n\n" +
        "The Software is provided \"as is\". Taldavo cannot be held liable if the Software cannot be\n" +
        "used due to lack of internet connectivity, insufficient bandwidth, or any other technical\n" +
        "reason; providing internet access is the User's responsibility.\n\n" +
        "Taldavo is not liable for any incompatibility with hardware or software, nor for any damage,\n" +
        "loss of data, loss of profits, or corruption that may occur on a device or its data during\n" +
        "the use of the Software. All risks arising from the use of the Software rest with the User.\n\n\n" +

        "9. RESTRICTION OF ACCESS\n\n" +
        "To prevent misuse, Taldavo may remove a User's registration or restrict a device's access to\n" +
        "the service, including blocking access from specific IP ranges or hardware configurations.\n" +
        "The User may not claim any rights or compensation due to such restrictions.\n\n\n" +

        "10. EFFECTIVENESS\n\n" +
        "These Terms become binding upon the User once the Software begins to be used and remain in\n" +
        "effect for as long as use continues. If any provision of these Terms is held invalid, the\n" +
        "validity of the remaining provisions shall not be affected.\n\n\n" +

        "CONTACT\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "E-mail: info@contoso.example";

    /// <summary>
    /// German text, mapped to index 2 in Get. It follows the same layout as the English constant: a
    /// title, a date line, ten numbered sections each closed by \n\n\n, then a contact block.
    /// German quotation marks „ and “ are typed directly, so no escapes are needed for them.
    /// Letters such as ß and ü are written as literal characters, which means the source file's
    /// encoding has to keep them intact for the string to come out right. The final piece carries
    /// no \n, matching the other texts.
    /// </summary>
    public const string De =
        "RENTAZA NUTZUNGSBEDINGUNGEN\n\n" +
        "Gültig ab: 20.09.2026\n\n" +
        "1. ALLGEMEINE BESTIMMUNGEN UND GELTUNGSBEREICH\n\n" +
        "RentaZa ist eine Software, mit der zwei Computer über das Internet verbunden und aus der\n" +
        "Ferne verwaltet werden können. Dieses Dokument (im Folgenden „Bedingungen“) regelt die\n" +
        "Nutzung der Software RentaZa (im Folgenden „Software“) und legt das Rechtsverhältnis zwischen\n" +
        "der Contoso Yazılım A.Ş. (im Folgenden „Taldavo“) und der\n" +
        "Person fest, die die Software nutzt (im Folgenden „Nutzer“).\n\n" +
        "Durch die Installation, Ausführung oder sonstige Nutzung der Software bestätigen Sie, dass\n" +
        "Sie diese Bedingungen gelesen haben und vollständig akzeptieren. Wenn Sie den Bedingungen\n" +
        "nicht zustimmen, dürfen Sie die Software nicht verwenden. Taldavo kann diese Bedingungen\n" +
        "aktualisieren; die jeweils aktuelle Fassung wird in der Anwendung und unter remoteapp.example\n" +
        "veröffentlicht.\n\n\n" +

        "2. BEGRIFFSBESTIMMUNGEN\n\n" +
        "Gerät: Der Computer, auf dem die Software installiert ist.\n" +
        "Sitzung: Eine zwischen zwei Geräten hergestellte Fernzugriffsverbindung.\n" +
        "Zugangsdaten: Die Kennung (ID) und das Zugangspasswort für die Verbindung zu einem Gerät.\n" +
        "Nutzer: Jede Person, die die Software auf ihrem Gerät ausführt oder sich mit einem anderen\n" +
        "Gerät verbindet.\n\n\n" +

        "3. GEISTIGES EIGENTUM\n\n" +
        "Alle Rechte an der Software gehören Taldavo. Die Software ist durch geltende Gesetze zum\n" +
        "Schutz des geistigen Eigentums geschützt. Es ist untersagt, die Software ohne schriftliche\n" +
        "Genehmigung von Taldavo zu dekompilieren, zu disassemblieren, zu verändern, zu vermieten,\n" +
        "zu verkaufen oder weiterzuverbreiten.\n\n\n" +

        "4. KONTOTYPEN UND LIZENZ\n\n" +
        "Taldavo kann die Software für einen begrenzten Zeitraum oder Umfang kostenlos zu Testzwecken\n" +
        "bereitstellen und den Testbetrieb jederzeit ändern oder beenden. Kostenpflichtige Lizenzen\n" +
        "gelten für den gebuchten Zeitraum, sind personengebunden und nicht auf Dritte übertragbar.\n" +
        "Der Nutzer ist für die Sicherheit seiner Zugangsdaten selbst verantwortlich. Aktuelle\n" +
        "Kontingente und Preise werden in der RentaZa-Anwendung und auf remoteapp.example veröffentlicht.\n\n\n" +

        "5. VERBINDUNGSAUFBAU UND BETRIEB\n\n" +
        "Der Fernzugriff auf ein Gerät ist nur durch Weitergabe der Zugangsdaten und Bestätigung der\n" +
        "Verbindung möglich. Wer seine Zugangsdaten weitergibt, ermächtigt die Gegenstelle zur\n" +
        "Bedienung seines Geräts. Die Zugangsdaten dürfen daher nur an vertrauenswürdige Personen\n" +
        "weitergegeben werden.\n\n\n" +

        "6. DATENSICHERHEIT UND DATENSCHUTZ\n\n" +
        "Während einer Sitzung werden Bild-, Tastatur-, Maus-, Audio- und Dateidaten zwischen den\n" +
        "Teilnehmern Ende-zu-Ende verschlüsselt. Der Vermittlungsserver kann diese Inhalte weder\n" +
        "einsehen noch speichern. Zur Aufrechterhaltung des Dienstes, Lizenzprüfung und Sicherheit\n" +
        "kann Taldavo Gerätekennungen, Hardwaremerkmale sowie Verbindungszeitpunkte protokollieren.\n\n\n" +

        "7. PFLICHTEN DES NUTZERS\n\n" +
        "Der Nutzer erkennt an, dass die Gegenstelle bei gewährtem Fernzugriff weitreichende\n" +
        "Zugriffsmöglichkeiten auf Dateien, Programme und geöffnete Konten des Geräts erhält. Die\n" +
        "sichere Verwendung der Software und der Schutz der Zugangsdaten liegen in der alleinigen\n" +
        "Verantwortung des Nutzers.\n\n\n" +

        "8. HAFTUNGSBESCHRÄNKUNG\n\n" +
        "Die Software wird „wie besehen“ bereitgestellt. Taldavo haftet nicht für Verbindungsausfälle,\n" +
        "Hardware-/Software-Inkompatibilitäten, Datenverlust, entgangenen Gewinn oder sonstige\n" +
        "Schäden, die aus der Nutzung der Software entstehen. Sämtliche Risiken trägt der Nutzer.\n\n\n" +

        "9. ZUGRIFFSBESCHRÄNKUNG\n\n" +
        "Um Missbrauch zu verhindern, kann Taldavo Nutzerkonten entfernen oder den Dienstzugriff\n" +
        "bestimmter Geräte oder IP-Bereiche einschränken, ohne dass daraus Entschädigungsansprüche\n" +
        "entstehen.\n\n\n" +

        "10. INKRAFTTRETEN\n\n" +
        "Diese Bedingungen werden mit Beginn der Nutzung der Software verbindlich. Sollte eine\n" +
        "Bestimmung unwirksam sein, bleibt die Wirksamkeit der übrigen Bestimmungen unberührt.\n\n\n" +

        "KONTAKT\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "E-Mail: info@contoso.example";

    /// <summary>
    /// French text, mapped to index 3 in Get. Apostrophes are plain single quotes, which need no
    /// escaping inside a double-quoted literal. The guillemets are typed directly, and the spacing
    /// around them and before each colon is part of the literal, so it is reproduced exactly as
    /// written. Each source line ends in \n, so the text arrives already wrapped near the source
    /// width; a narrower display would wrap those lines a second time.
    /// </summary>
    public const string Fr =
        "CONDITIONS D'UTILISATION DE RENTAZA\n\n" +
        "Date d'entrée en vigueur : 20.09.2026\n\n" +
        "1. DISPOSITIONS GÉNÉRALES ET CHAMP D'APPLICATION\n\n" +
        "RentaZa est un logiciel permettant à deux ordinateurs de se connecter via Internet pour une\n" +
        "gestion à distance. Le présent document (ci-après les « Conditions ») régit l'utilisation du\n" +
        "logiciel RentaZa (ci-après le « Logiciel ») et définit la relation entre Contoso Yazılım\n" +
        "A.Ş. (ci-après « Taldavo ») et toute personne utilisant le\n" +
        "Logiciel (ci-après l'« Utilisateur »).\n\n" +
        "L'installation, l'exécution ou l'utilisation du Logiciel implique que vous avez lu et\n" +
        "accepté l'intégralité des présentes Conditions. Si vous ne les acceptez pas, vous ne devez\n" +
        "pas utiliser le Logiciel. Taldavo peut mettre à jour ces Conditions ; la version en vigueur\n" +
        "est publiée dans l'application et sur remoteapp.example.\n\n\n" +

        "2. DÉFINITIONS\n\n" +
        "Appareil : L'ordinateur sur lequel le Logiciel est installé.\n" +
        "Session : La connexion d'accès à distance établie entre deux appareils.\n" +
        "Identifiants d'accès : Le numéro d'identifiant et le mot de passe permettant de se connecter.\n" +
        "Utilisateur : Toute personne exécutant le Logiciel ou se connectant à un autre appareil.\n\n\n" +

        "3. PROPRIÉTÉ INTELLECTUELLE\n\n" +
        "Tous les droits relatifs au Logiciel appartiennent à Taldavo. Il est interdit de décompiler,\n" +
        "désassembler, modifier, copier, louer, vendre, céder à des tiers ou redistribuer le Logiciel\n" +
        "sans l'autorisation écrite de Taldavo.\n\n\n" +

        "4. TYPES DE COMPTES ET LICENCE\n\n" +
        "Taldavo peut proposer le Logiciel en essai gratuit pour une durée ou une portée limitée et\n" +
        "se réserve le droit de modifier ou d'interrompre cet essai sans préavis. Les licences\n" +
        "payantes sont personnelles et non cessibles. L'Utilisateur est responsable de la sécurité de\n" +
        "ses identifiants. Les limites et tarifs actuels sont publiés dans l'application et sur\n" +
        "remoteapp.example.\n\n\n" +

        "5. ÉTABLISSEMENT ET FONCTIONNEMENT DE LA CONNEXION\n\n" +
        "L'accès à distance à un appareil n'est possible qu'après communication des Identifiants\n" +
        "d'accès et autorisation de la connexion. L'Utilisateur qui partage ses Identifiants d'accès\n" +
        "autorise son correspondant à agir sur son appareil et doit donc les partager uniquement avec\n" +
        "des personnes de confiance.\n\n\n" +

        "6. SÉCURITÉ DES DONNÉES ET CONFIDENTIALITÉ\n\n" +
        "Durant une session, l'image de l'écran, le clavier, la souris, le son et les fichiers\n" +
        "transférés sont chiffrés de bout en bout. Le serveur relais ne peut ni voir, ni stocker, ni\n" +
        "partager ces contenus. Pour assurer le service, le contrôle des licences et la sécurité,\n" +
        "Taldavo peut enregistrer l'identifiant de l'appareil, les caractéristiques matérielles ainsi\n" +
        "que les dates et durées de connexion.\n\n\n" +

        "7. OBLIGATIONS DE L'UTILISATEUR\n\n" +
        "L'Utilisateur reconnaît qu'en accordant l'accès à distance, l'autre partie dispose de larges\n" +
        "pouvoirs d'action sur l'appareil (transfert de fichiers, installation de programmes, accès\n" +
        "aux données et sessions ouvertes). La responsabilité d'une utilisation sûre incombe\n" +
        "entièrement à l'Utilisateur.\n\n\n" +

        "8. LIMITATION DE RESPONSABILITÉ\n\n" +
        "Le Logiciel est fourni « tel quel ». Taldavo ne saurait être tenu responsable des coupures\n" +
        "Internet, incompatibilités matérielles ou logicielles, pertes de données, pertes de profits\n" +
        "ou dommages résultant de l'utilisation du Logiciel.\n\n\n" +

        "9. RESTRICTION D'ACCÈS\n\n" +
        "Afin de prévenir tout usage abusif, Taldavo peut supprimer le compte d'un Utilisateur ou\n" +
        "restreindre l'accès au service pour certains appareils ou plages d'adresses IP sans droit à\n" +
        "indemnisation.\n\n\n" +

        "10. ENTRÉE EN VIGUEUR\n\n" +
        "Les présentes Conditions prennent effet dès le début de l'utilisation du Logiciel. La\n" +
        "nullité d'une clause n'affecte pas la validité des autres dispositions.\n\n\n" +

        "CONTACT\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "E-mail : info@contoso.example";

    /// <summary>
    /// Spanish text, mapped to index 4 in Get. Like the English constant it escapes straight double
    /// quotes as \", and accented letters are written directly. The section numbering and the
    /// \n\n\n gaps between sections match the other languages, so any code that splits or counts
    /// sections sees the same ten-section shape here. The final contact line ends without a
    /// newline.
    /// </summary>
    public const string Es =
        "TÉRMINOS DE USO DE RENTAZA\n\n" +
        "Fecha de entrada en vigor: 20.09.2026\n\n" +
        "1. DISPOSICIONES GENERALES Y ALCANCE\n\n" +
        "RentaZa es un software que permite conectar dos ordenadores a través de Internet para su\n" +
        "gestión remota. Este documento (en adelante, los \"Términos\") regula el uso del software\n" +
        "RentaZa (en adelante, el \"Software\") y establece la relación entre Contoso Yazılım\n" +
        "A.Ş. (en adelante, \"Taldavo\") y la persona que utiliza el Software (en\n" +
        "adelante, el \"Usuario\").\n\n" +
        "Instalar, ejecutar o utilizar el Software de cualquier forma implica que ha leído y aceptado\n" +
        "todos estos Términos. Si no acepta los Términos, no debe utilizar el Software. Taldavo puede\n" +
        "actualizar estos Términos; la versión vigente se publica en la aplicación y en remoteapp.example.\n\n\n" +

        "2. DEFINICIONES\n\n" +
        "Dispositivo: El ordenador en el que está instalado el Software.\n" +
        "Sesión: La conexión de acceso remoto establecida entre dos dispositivos.\n" +
        "Credenciales de acceso: El número de identificación (ID) y la contraseña de acceso.\n" +
        "Usuario: La persona que ejecuta el Software en su dispositivo o se conecta a otro.\n\n\n" +

        "3. PROPIEDAD INTELECTUAL\n\n" +
        "Todos los derechos sobre el Software pertenecen a Taldavo. Queda prohibido descompilar,\n" +
        "desensamblar, modificar, copiar, alquilar, vender, transferir a terceros o redistribuir el\n" +
        "Software sin autorización escrita de Taldavo.\n\n\n" +

        "4. TIPOS DE CUENTA Y LICENCIA\n\n" +
        "Taldavo puede ofrecer el Software como prueba gratuita por un tiempo o alcance limitados y\n" +
        "modificar o finalizar dicha prueba sin previo aviso. Las licencias de pago son personales e\n" +
        "intransferibles. El Usuario es responsable de la seguridad de sus credenciales. Los límites\n" +
        "y precios vigentes se publican en la aplicación RentaZa y en remoteapp.example.\n\n\n" +

        "5. ESTABLECIMIENTO Y FUNCIONAMIENTO DE LA CONEXIÓN\n\n" +
        "El acceso remoto a un dispositivo solo es posible compartiendo sus Credenciales de acceso y\n" +
        "autorizando la conexión. El Usuario que comparte sus Credenciales autoriza a la otra parte a\n" +
        "operar en su dispositivo, por lo que es su exclusiva responsabilidad compartirlas solo con\n" +
        "personas de confianza.\n\n\n" +

        "6. SEGURIDAD DE DATOS Y PRIVACIDAD\n\n" +
        "Durante una sesión, la imagen de pantalla, el teclado, el ratón, el audio y las\n" +
        "transferencias de archivos se cifran de extremo a extremo. El servidor intermediario no\n" +
        "puede ver, almacenar ni compartir este contenido. Para mantener el servicio, verificar\n" +
        "licencias y prevenir abusos, Taldavo puede registrar el identificador del dispositivo,\n" +
        "identificadores de hardware y las fechas y duraciones de las conexiones.\n\n\n" +

        "7. OBLIGACIONES DEL USUARIO\n\n" +
        "El Usuario reconoce y acepta que al conceder acceso remoto, la otra parte tendrá amplias\n" +
        "facultades sobre el dispositivo, incluyendo transferir archivos, instalar o desinstalar\n" +
        "programas y acceder a datos o cuentas abiertas. La responsabilidad del uso seguro recae\n" +
        "íntegramente en el Usuario.\n\n\n" +

        "8. LIMITACIÓN DE RESPONSABILIDAD\n\n" +
        "El Software se proporciona \"tal cual\". Taldavo no se hace responsable de fallos de conexión,\n" +
        "incompatibilidades de hardware o software, pérdida de datos, lucro cesante ni daños que\n" +
        "puedan producirse por el uso del Software.\n\n\n" +

        "9. RESTRICCIÓN DE ACCESO\n\n" +
        "Para evitar usos indebidos, Taldavo puede cancelar el registro de un Usuario o limitar el\n" +
        "acceso al servicio desde determinados dispositivos o rangos de IP sin derecho a reclamación\n" +
        "o indemnización.\n\n\n" +

        "10. VIGENCIA\n\n" +
        "Estos Términos son vinculantes desde el momento en que se comienza a utilizar el Software.\n" +
        "Si alguna cláusula se considera inválida, ello no afectará la validez de las restantes.\n\n\n" +

        "CONTACTO\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "Correo electrónico: info@contoso.example";

    /// <summary>
    /// Portuguese text, mapped to index 5 in Get. The layout and escaping match the English and
    /// Spanish constants. In the definitions section one entry runs over two source lines, so the
    /// \n in the middle is only a wrap inside that definition, not the start of a new term.
    /// </summary>
    public const string Pt =
        "TERMOS DE USO DO RENTAZA\n\n" +
        "Data de vigência: 20.09.2026\n\n" +
        "1. DISPOSIÇÕES GERAIS E ESCOPO\n\n" +
        "O RentaZa é um software que permite conectar dois computadores pela internet para\n" +
        "gerenciamento remoto. Este documento (doravante \"Termos\") regula o uso do software RentaZa\n" +
        "(doravante \"Software\") e define a relação entre a Contoso Yazılım\n" +
        "A.Ş. (doravante \"Taldavo\") e a pessoa que utiliza o Software (doravante \"Usuário\").\n\n" +
        "Instalar, executar ou utilizar o Software de qualquer forma significa que você leu e aceitou\n" +
        "integralmente estes Termos. Caso não concorde com os Termos, não utilize o Software. A\n" +
        "Taldavo pode atualizar estes Termos; a versão atual é publicada no aplicativo e em\n" +
        "remoteapp.example.\n\n\n" +

        "2. DEFINIÇÕES\n\n" +
        "Dispositivo: O computador no qual o Software está instalado.\n" +
        "Sessão: A conexão de acesso remoto estabelecida entre dois dispositivos.\n" +
        "Credenciais de Acesso: O número de identificação (ID) e a senha de acesso utilizados para\n" +
        "conectar a um dispositivo.\n" +
        "Usuário: A pessoa que executa o Software em seu próprio dispositivo ou se conecta a outro.\n\n\n" +

        "3. PROPRIEDADE INTELECTUAL\n\n" +
        "Todos os direitos relativos ao Software pertencem à Taldavo. É proibido descompilar,\n" +
        "desmontar, modificar, copiar, alugar, vender, transferir a terceiros ou redistribuir o\n" +
        "Software sem autorização por escrito da Taldavo.\n\n\n" +

        "4. TIPOS DE CONTA E LICENÇA\n\n" +
        "A Taldavo pode disponibilizar o Software para avaliação gratuita por período ou escopo\n" +
        "limitados, reservando-se o direito de alterar ou encerrar a avaliação sem aviso prévio. As\n" +
        "licenças pagas são pessoais e intransferíveis. O Usuário é responsável pela segurança de\n" +
        "suas credenciais. Os limites e preços atuais são publicados no aplicativo RentaZa e em\n" +
        "remoteapp.example.\n\n\n" +

        "5. ESTABELECIMENTO E OPERAÇÃO DA CONEXÃO\n\n" +
        "O acesso remoto a um dispositivo só é possível mediante o compartilhamento das Credenciais\n" +
        "de Acesso e a autorização da conexão. O Usuário que compartilha suas Credenciais autoriza a\n" +
        "outra parte a operar seu dispositivo, sendo sua responsabilidade compartilhá-las apenas com\n" +
        "pessoas de confiança.\n\n\n" +

        "6. SEGURANÇA DE DADOS E PRIVACIDADE\n\n" +
        "Durante uma sessão, a imagem da tela, os comandos de teclado e mouse, o áudio e os arquivos\n" +
        "transferidos são criptografados de ponta a ponta. O servidor intermediário não pode ver,\n" +
        "armazenar nem compartilhar esses dados. Para manutenção do serviço, controle de licença e\n" +
        "prevenção de abusos, a Taldavo pode registrar o identificador do dispositivo, dados de\n" +
        "hardware e horários/durações das conexões.\n\n\n" +

        "7. OBRIGAÇÕES DO USUÁRIO\n\n" +
        "O Usuário reconhece e aceita que, ao conceder acesso remoto, a outra parte terá amplos\n" +
        "poderes de operação sobre o dispositivo (transferência de arquivos, instalação de programas\n" +
        "e acesso a dados e contas abertas). A responsabilidade pelo uso seguro do Software cabe\n" +
        "inteiramente ao Usuário.\n\n\n" +

        "8. LIMITAÇÃO DE RESPONSABILIDADE\n\n" +
        "O Software é fornecido \"no estado em que se encontra\". A Taldavo não se responsabiliza por\n" +
        "falhas de internet, incompatibilidades de hardware ou software, perda de dados, lucros\n" +
        "cessantes ou quaisquer danos decorrentes do uso do Software.\n\n\n" +

        "9. RESTRIÇÃO DE ACESSO\n\n" +
        "Para coibir usos indevidos, a Taldavo pode remover o cadastro de um Usuário ou restringir o\n" +
        "acesso de determinados dispositivos ou faixas de IP, sem que isso gere direito a\n" +
        "indenização.\n\n\n" +

        "10. VIGÊNCIA\n\n" +
        "Estes Termos tornam-se vinculativos a partir do início do uso do Software. A eventual\n" +
        "invalidade de qualquer cláusula não prejudica a validade das demais.\n\n\n" +

        "CONTATO\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "E-mail: info@contoso.example";

    /// <summary>
    /// Russian text, mapped to index 6 in Get. Cyrillic letters, the guillemets « » and the em dash
    /// are literal characters in the string, with no escapes, so they depend on the source encoding
    /// like the other non-ASCII texts. The Latin product name, the domain and the e-mail address
    /// sit inside Cyrillic sentences unchanged.
    /// </summary>
    public const string Ru =
        "УСЛОВИЯ ИСПОЛЬЗОВАНИЯ RENTAZA\n\n" +
        "Дата вступления в силу: 20.09.2026\n\n" +
        "1. ОБЩИЕ ПОЛОЖЕНИЯ И СФЕРА ПРИМЕНЕНИЯ\n\n" +
        "RentaZa — это программное обеспечение, позволяющее соединять два компьютера через Интернет\n" +
        "для удалённого управления. Настоящий документ (далее — «Условия») регулирует использование\n" +
        "программы RentaZa (далее — «ПО») и определяет отношения между компанией Contoso Yazılım\n" +
        "A.Ş. (далее — «Taldavo») и лицом, использующим ПО (далее —\n" +
        "«Пользователь»).\n\n" +
        "Установка, запуск или любое использование ПО означает, что вы прочитали и полностью приняли\n" +
        "настоящие Условия. Если вы не согласны с Условиями, вы не должны использовать ПО. Taldavo\n" +
        "может обновлять настоящие Условия; актуальный текст публикуется в приложении и на сайте\n" +
        "remoteapp.example.\n\n\n" +

        "2. ОПРЕДЕЛЕНИЯ\n\n" +
        "Устройство: Компьютер, на котором установлено ПО.\n" +
        "Сеанс: Соединение удалённого доступа, установленное между двумя устройствами.\n" +
        "Учётные данные доступа: Идентификационный номер (ID) и пароль доступа к устройству.\n" +
        "Пользователь: Лицо, запускающее ПО на своём устройстве или подключающееся к другому.\n\n\n" +

        "3. ИНТЕЛЛЕКТУАЛЬНАЯ СОБСТВЕННОСТЬ\n\n" +
        "Все права на ПО принадлежат Taldavo. Запрещается декомпилировать, дизассемблировать,\n" +
        "модифицировать, копировать, сдавать в аренду, продавать, передавать третьим лицам или\n" +
        "распространять ПО без письменного разрешения Taldavo.\n\n\n" +

        "4. ТИПЫ УЧЁТНЫХ ЗАПИСЕЙ И ЛИЦЕНЗИЯ\n\n" +
        "Taldavo может предоставлять бесплатный пробный доступ к ПО с ограничениями по времени или\n" +
        "функциям и изменять либо прекращать его без предварительного уведомления. Платные лицензии\n" +
        "предоставляются только Пользователю и не подлежат передаче третьим лицам. Пользователь несёт\n" +
        "ответственность за сохранность своих учётных данных. Актуальные лимиты и тарифы публикуются\n" +
        "в приложении RentaZa и на сайте remoteapp.example.\n\n\n" +

        "5. УСТАНОВЛЕНИЕ И РАБОТА СОЕДИНЕНИЯ\n\n" +
        "Удалённый доступ к устройству возможен только при передаче Учётных данных доступа другой\n" +
        "стороне и подтверждении подключения. Передавая Учётные данные доступа, Пользователь\n" +
        "предоставляет другой стороне полномочия выполнять действия на своём устройстве и обязан\n" +
        "передавать их только доверенным лицам.\n\n\n" +

        "6. БЕЗОПАСНОСТЬ ДАННЫХ И КОНФИДЕНЦИАЛЬНОСТЬ\n\n" +
        "Во время сеанса изображение экрана, ввод с клавиатуры и мыши, звук и передаваемые файлы\n" +
        "защищаются сквозным шифрованием. Промежуточный сервер не может просматривать, хранить или\n" +
        "передавать эти данные третьим лицам. Для обеспечения работы сервиса, проверки лицензий и\n" +
        "безопасности Taldavo может регистрировать идентификатор устройства, сведения об оборудовании,\n" +
        "а также время и продолжительность подключений.\n\n\n" +

        "7. ОБЯЗАННОСТИ ПОЛЬЗОВАТЕЛЯ\n\n" +
        "Предоставляя удалённый доступ к устройству, Пользователь осознаёт и соглашается с тем, что\n" +
        "удалённая сторона получает широкие полномочия по работе с файлами, программами и открытыми\n" +
        "учётными записями на устройстве. Вся ответственность за безопасное использование ПО лежит на\n" +
        "Пользователе.\n\n\n" +

        "8. ОГРАНИЧЕНИЕ ОТВЕТСТВЕННОСТИ\n\n" +
        "ПО предоставляется «как есть». Taldavo не несёт ответственности за сбои интернет-соединения,\n" +
        "аппаратную или программную несовместимость, потерю данных, упущенную выгоду или любой ущерб,\n" +
        "возникший при использовании ПО. Все риски несёт Пользователь.\n\n\n" +

        "9. ОГРАНИЧЕНИЕ ДОСТУПА\n\n" +
        "В целях предотвращения недобросовестного использования Taldavo вправе удалить учётную запись\n" +
        "Пользователя или ограничить доступ к сервису для отдельных устройств или диапазонов IP-адресов\n" +
        "без выплаты какой-либо компенсации.\n\n\n" +

        "10. ВСТУПЛЕНИЕ В СИЛУ\n\n" +
        "Настоящие Условия становятся обязательными для Пользователя с момента начала использования\n" +
        "ПО. Недействительность какого-либо положения не влияет на действительность остальных.\n\n\n" +

        "КОНТАКТЫ\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "E-mail: info@contoso.example";

    /// <summary>
    /// Indonesian text, mapped to index 7 in Get. It is written entirely in ASCII letters, and it
    /// uses \" escapes for the quoted defined terms in the same way as the English constant. The
    /// section layout and trailing format are the same as the other languages.
    /// </summary>
    public const string Id =
        "KETENTUAN PENGGUNAAN RENTAZA\n\n" +
        "Tanggal berlaku: 20.09.2026\n\n" +
        "1. KETENTUAN UMUM DAN RUANG LINGKUP\n\n" +
        "RentaZa adalah perangkat lunak yang memungkinkan dua komputer terhubung melalui internet\n" +
        "untuk pengelolaan jarak jauh. Dokumen ini (selanjutnya disebut \"Ketentuan\") mengatur\n" +
        "penggunaan perangkat lunak RentaZa (selanjutnya disebut \"Perangkat Lunak\") serta menetapkan\n" +
        "hubungan antara Contoso Yazılım A.Ş. (selanjutnya disebut\n" +
        "\"Taldavo\") dan pihak yang menggunakan Perangkat Lunak (selanjutnya disebut \"Pengguna\").\n\n" +
        "Memasang, menjalankan, atau menggunakan Perangkat Lunak dengan cara apa pun berarti Anda\n" +
        "telah membaca dan menyetujui seluruh Ketentuan ini. Jika Anda tidak menyetujui Ketentuan\n" +
        "ini, Anda tidak boleh menggunakan Perangkat Lunak. Taldavo dapat memperbarui Ketentuan ini;\n" +
        "versi terbaru dipublikasikan di aplikasi dan di remoteapp.example.\n\n\n" +

        "2. DEFINISI\n\n" +
        "Perangkat: Komputer tempat Perangkat Lunak dipasang.\n" +
        "Sesi: Koneksi akses jarak jauh yang dibuat antara dua perangkat.\n" +
        "Informasi Akses: Nomor ID dan kata sandi akses yang digunakan untuk terhubung ke perangkat.\n" +
        "Pengguna: Setiap orang yang menjalankan Perangkat Lunak atau terhubung ke perangkat lain.\n\n\n" +

        "3. HAK KEKAYAAN INTELEKTUAL\n\n" +
        "Seluruh hak atas Perangkat Lunak dimiliki oleh Taldavo. Dilarang mendekompilasi, membongkar,\n" +
        "memodifikasi, menggandakan, menyewakan, menjual, mengalihkan kepada pihak ketiga, atau\n" +
        "mendistribusikan ulang Perangkat Lunak tanpa izin tertulis dari Taldavo.\n\n\n" +

        "4. JENIS AKUN DAN LISENSI\n\n" +
        "Taldavo dapat menyediakan Perangkat Lunak untuk uji coba gratis dalam jangka waktu atau\n" +
        "cakupan tertentu dan berhak mengubah atau menghentikan uji coba tersebut tanpa pemberitahuan\n" +
        "sebelumnya. Lisensi berbayar bersifat pribadi dan tidak dapat dialihkan. Pengguna\n" +
        "bertanggung jawab atas keamanan kredensial akunnya. Batas kuota dan harga terkini\n" +
        "dipublikasikan di aplikasi RentaZa dan di remoteapp.example.\n\n\n" +

        "5. PEMBUATAN DAN PENGOPERASIAN KONEKSI\n\n" +
        "Akses jarak jauh ke suatu perangkat hanya dimungkinkan apabila Informasi Akses dibagikan\n" +
        "kepada pihak lawan dan koneksi disetujui. Pengguna yang membagikan Informasi Akses dianggap\n" +
        "memberi wewenang kepada pihak lawan untuk mengoperasikan perangkatnya, sehingga wajib\n" +
        "membagikannya hanya kepada pihak yang dipercaya.\n\n\n" +

        "6. KEAMANAN DATA DAN PRIVASI\n\n" +
        "Selama sesi berlangsung, tampilan layar, input keyboard dan mouse, suara, serta transfer\n" +
        "berkas dienkripsi ujung-ke-ujung (end-to-end). Server perantara tidak dapat melihat,\n" +
        "menyimpan, atau membagikan data tersebut. Untuk menjaga layanan, verifikasi lisensi, dan\n" +
        "keamanan, Taldavo dapat mencatat ID perangkat, pengenal perangkat keras, serta waktu dan\n" +
        "durasi koneksi.\n\n\n" +

        "7. KEWAJIBAN PENGGUNA\n\n" +
        "Pengguna memahami dan menerima bahwa saat memberikan izin akses jarak jauh, pihak lawan\n" +
        "memiliki kewenangan luas atas perangkat, termasuk mentransfer berkas, memasang atau\n" +
        "menghapus program, serta mengakses data atau akun yang terbuka. Tanggung jawab penggunaan\n" +
        "yang aman sepenuhnya berada pada Pengguna.\n\n\n" +

        "8. PEMBATASAN TANGGUNG JAWAB\n\n" +
        "Perangkat Lunak disediakan \"sebagaimana adanya\". Taldavo tidak bertanggung jawab atas\n" +
        "gangguan koneksi internet, ketidakcocokan perangkat keras/lunak, kehilangan data, hilangnya\n" +
        "keuntungan, atau kerusakan apa pun yang timbul dari penggunaan Perangkat Lunak.\n\n\n" +

        "9. PEMBATASAN AKSES\n\n" +
        "Untuk mencegah penyalahgunaan, Taldavo dapat menghapus pendaftaran Pengguna atau membatasi\n" +
        "akses perangkat maupun rentang IP tertentu ke layanan tanpa kewajiban ganti rugi.\n\n\n" +

        "10. KEBERLAKUAN\n\n" +
        "Ketentuan ini mengikat Pengguna sejak Perangkat Lunak mulai digunakan. Ketidakabsahan salah\n" +
        "satu pasal tidak memengaruhi keabsahan pasal lainnya.\n\n\n" +

        "KONTAK\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "E-mail: info@contoso.example";

    /// <summary>
    /// Arabic text, mapped to index 8 in Get. The prose runs right to left, while Latin tokens such
    /// as the product name, "ID", "IP", the domain and the e-mail address are embedded as
    /// left-to-right runs. How it looks therefore depends on the bidirectional text support of
    /// whatever control displays it. The hard \n breaks still apply, so each source line becomes
    /// one visual line before any further wrapping. Straight double quotes are escaped as \" like
    /// in the English constant.
    /// </summary>
    public const string Ar =
        "شروط استخدام RENTAZA\n\n" +
        "تاريخ السريان: 20.09.2026\n\n" +
        "1. أحكام عامة ونطاق التطبيق\n\n" +
        "RentaZa هو برنامج يتيح اتصال حاسوبين عبر الإنترنت لإدارتهما عن بُعد. تنظم هذه الوثيقة (يُشار\n" +
        "إليها فيما بعد بـ \"الشروط\") استخدام برنامج RentaZa (يُشار إليه فيما بعد بـ \"البرنامج\") وتحدد\n" +
        "إطار العلاقة بين شركة Contoso Yazılım A.Ş. (يُشار إليها فيما\n" +
        "بعد بـ \"Taldavo\") والشخص الذي يستخدم البرنامج (يُشار إليه فيما بعد بـ \"المستخدم\").\n\n" +
        "إن تثبيت البرنامج أو تشغيله أو استخدامه بأي شكل من الأشكال يعني أنك قد قرأت هذه الشروط\n" +
        "ووافقت عليها بالكامل. إذا كنت لا توافق على الشروط، فيجب عليك عدم استخدام البرنامج. يجوز\n" +
        "لشركة Taldavo تحديث هذه الشروط؛ ويُنشر النص المحدّث في التطبيق وعلى موقع remoteapp.example.\n\n\n" +

        "2. التعريفات\n\n" +
        "الجهاز: الحاسوب المثبّت عليه البرنامج.\n" +
        "الجلسة: اتصال الوصول عن بُعد القائم بين جهازين.\n" +
        "بيانات الوصول: رقم المعرّف (ID) وكلمة مرور الوصول المستخدمان للاتصال بالجهاز.\n" +
        "المستخدم: كل شخص يشغّل البرنامج على جهازه أو يتصل بجهاز آخر.\n\n\n" +

        "3. الملكية الفكرية\n\n" +
        "جميع الحقوق المتعلقة بالبرنامج مملوكة لشركة Taldavo. يُحظر فك البرنامج إلى شيفرته المصدرية أو\n" +
        "تعديله أو نسخه أو تأجيره أو بيعه أو نقله إلى أطراف ثالثة أو إعادة توزيعه دون إذن كتابي من\n" +
        "Taldavo.\n\n\n" +

        "4. أنواع الحسابات والترخيص\n\n" +
        "يجوز لشركة Taldavo إتاحة البرنامج للتجربة المجانية لمدة أو نطاق محدد، وتحتفظ بحق تعديل\n" +
        "الاستخدام التجريبي أو إنهائه دون إشعار مسبق. التراخيص المدفوعة شخصية وغير قابلة للنقل للغير،\n" +
        "ويتحمل المستخدم مسؤولية أمان بيانات حسابه. تُنشر الحدود والأسعار الحالية في تطبيق RentaZa وعلى\n" +
        "موقع remoteapp.example.\n\n\n" +

        "5. إنشاء الاتصال وآلية العمل\n\n" +
        "لا يمكن الوصول عن بُعد إلى جهاز إلا بعد مشاركة بيانات الوصول الخاصة به والموافقة على\n" +
        "الاتصال. يُعدّ المستخدم الذي يشارك بيانات الوصول مفوِّضًا للطرف الآخر للعمل على جهازه، لذا\n" +
        "تقع عليه وحده مسؤولية مشاركتها مع أشخاص موثوقين فقط.\n\n\n" +

        "6. أمن البيانات والخصوصية\n\n" +
        "يقوم البرنامج أثناء الجلسة بتشفير صورة الشاشة وحركات لوحة المفاتيح والفأرة والصوت والملفات\n" +
        "المنقولة تشفيرًا طرفًا إلى طرف (End-to-End). لا يستطيع الخادم الوسيط الاطلاع على هذا المحتوى\n" +
        "أو تخزينه أو مشاركته. ولضمان استمرارية الخدمة والتحقق من الترخيص والأمان، قد تسجل Taldavo\n" +
        "معرّف الجهاز ومعلومات مكوّنات العتاد وتواريخ ومدد الاتصالات.\n\n\n" +

        "7. التزامات المستخدم\n\n" +
        "يدرك المستخدم ويوافق على أنه عند منح إذن الوصول عن بُعد، سيكون للطرف الآخر صلاحيات واسعة على\n" +
        "الجهاز تشمل نقل الملفات وتثبيت البرامج أو إزالتها والوصول إلى البيانات والحسابات المفتوحة.\n" +
        "وتقع مسؤولية الاستخدام الآمن للبرنامج بالكامل على عاتق المستخدم.\n\n\n" +

        "8. تحديد المسؤولية\n\n" +
        "يُقدَّم البرنامج \"كما هو\". لا تتحمل Taldavo أي مسؤولية عن انقطاع الإنترنت أو عدم توافق\n" +
        "الأجهزة أو البرامج أو أي فقدان للبيانات أو الأرباح أو أضرار قد تنشأ أثناء استخدام البرنامج،\n" +
        "ويتحمل المستخدم جميع المخاطر المترتبة على الاستخدام.\n\n\n" +

        "9. تقييد الوصول\n\n" +
        "لمنع الاستخدام غير المشروع، يجوز لشركة Taldavo إلغاء تسجيل المستخدم أو تقييد وصول جهازه أو\n" +
        "نطاقات عناوين IP معينة إلى الخدمة دون أن يترتب على ذلك أي حق في التعويض.\n\n\n" +

        "10. النفاذ\n\n" +
        "تصبح هذه الشروط ملزمة للمستخدم بمجرد البدء في استخدام البرنامج وتظل سارية طوال فترة\n" +
        "الاستخدام. ولا يؤثر بطلان أي بند على صحة باقي البنود.\n\n\n" +

        "التواصل\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "البريد الإلكتروني: info@contoso.example";

    /// <summary>
    /// Simplified Chinese text, mapped to index 9 in Get. It uses full-width colons, full-width
    /// parentheses and Chinese quotation marks typed directly, so it contains no escapes. Chinese
    /// has no spaces between words, so the explicit \n breaks fall wherever the source line ended,
    /// sometimes in the middle of a sentence or a word pair. A display shows those breaks as
    /// written, in addition to any wrapping of its own.
    /// </summary>
    public const string Zh =
        "RENTAZA 使用条款\n\n" +
        "生效日期：20.09.2026\n\n" +
        "1. 总则与适用范围\n\n" +
        "RentaZa 是一款允许两台计算机通过互联网相互连接并进行远程管理的软件。本文件（以下简称“本条款”）\n" +
        "规范 RentaZa 软件（以下简称“本软件”）的使用，并确立本软件开发商 Contoso Yazılım\n" +
        "A.Ş.（以下简称“Taldavo”）与使用本软件的个人或实体（以下简称“用户”）之间\n" +
        "的权利与义务关系。\n\n" +
        "安装、运行或以任何方式使用本软件，即表示您已阅读并完全同意本条款。如果您不同意本条款，请勿使用\n" +
        "本软件。Taldavo 可能会更新本条款；最新文本将在应用程序内及 remoteapp.example 上公布。\n\n\n" +

        "2. 定义\n\n" +
        "设备：安装本软件的计算机。\n" +
        "会话：两台设备之间建立的远程访问连接。\n" +
        "访问凭据：用于连接设备的识别码（ID）和访问密码。\n" +
        "用户：在自己设备上运行本软件或连接到其他设备的人员。\n\n\n" +

        "3. 知识产权\n\n" +
        "本软件的一切权利归 Taldavo 所有，受相关知识产权法律保护。未经 Taldavo 书面许可，禁止对本软件\n" +
        "进行反编译、反汇编、修改、复制、出租、出售、转让给第三方或重新分发。\n\n\n" +

        "4. 账户类型与许可\n\n" +
        "Taldavo 可在一定期限或范围内提供免费试用，并保留随时修改或终止试用的权利。付费许可仅授予用户\n" +
        "本人使用，不得转让给第三方。用户须自行负责其账户凭据的安全。当前配额限制与价格公布在 RentaZa\n" +
        "应用程序及 remoteapp.example 套餐页面上。\n\n\n" +

        "5. 连接的建立与运行\n\n" +
        "仅在将设备的访问凭据提供给对方并批准连接后，方可进行远程访问。分享访问凭据的用户即视为授权对方\n" +
        "在其设备上进行操做，因此用户有责任仅向受信任的人员分享访问凭据。\n\n\n" +

        "6. 数据安全与隐私\n\n" +
        "在会话期间，屏幕画面、键盘和鼠标操作、音频及文件传输数据均采用端到端加密。中继服务器无法查看、\n" +
        "存储或向第三方分享这些内容。为维持服务、验证许可证及防范滥用，Taldavo 可能会记录设备标识符、\n" +
        "硬件标识信息以及连接时间和时长。\n\n\n" +

        "7. 用户义务\n\n" +
        "用户知悉并同意，授予远程访问权限后，对方将在授权范围内拥有广泛的设备操作权限（包括传输文件、\n" +
        "安装或卸载程序、访问存储的数据及未退出的在线账户）。安全使用本软件的全部责任由用户自行承担。\n\n\n" +

        "8. 责任限制\n\n" +
        "本软件按“原样”提供。因网络中断、软硬件不兼容或任何其他技术原因导致无法使用本软件，或在使用本\n" +
        "软件过程中造成的任何数据丢失、利润损失或损害，Taldavo 概不负责。使用本软件的一切风险由用户自\n" +
        "行承担。\n\n\n" +

        "9. 访问限制\n\n" +
        "为防止不当使用，Taldavo 可注销用户账户或限制特定设备及 IP 段的访问，用户不得就此要求任何权利\n" +
        "或赔偿。\n\n\n" +

        "10. 生效\n\n" +
        "本条款自用户开始使用本软件起即对用户具有约束力。若本条款任何条文被认定无效，不影响其余条文的\n" +
        "效力。\n\n\n" +

        "联系方式\n\n" +
        "Contoso Yazılım A.Ş.\n" +
        "电子邮箱：info@contoso.example";

    /// <summary>
    /// Maps a language index to its text through a switch expression of constant patterns. Indexes
    /// 0 to 9 select Turkish, English, German, French, Spanish, Portuguese, Russian, Indonesian,
    /// Arabic and Chinese in that order; for example, Get(8) returns Ar. The discard arm catches
    /// every other int, including negatives and large values, so Get(-1) and Get(12) both return
    /// En, and the method never throws and never returns null. Tr is written with its class name
    /// and the others without, but both forms reach the same static field. This switch is what ties
    /// each number to a language here. Adding a language means adding a constant and a new arm
    /// while keeping the existing numbers unchanged, since Text passes Loc.CurrentIndex straight
    /// in.
    /// </summary>
    public static string Get(int index) => index switch
    {
        0 => TermsText.Tr,
        1 => En,
        2 => De,
        3 => Fr,
        4 => Es,
        5 => Pt,
        6 => Ru,
        7 => Id,
        8 => Ar,
        9 => Zh,
        _ => En
    };
}
