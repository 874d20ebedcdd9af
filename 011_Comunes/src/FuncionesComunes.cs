using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;                 // Required for LINQ methods
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;            // Required for MailMessage and SmtpClient
using System.Net.NetworkInformation;
using System.Net.Security;        // Required for RemoteCertificateValidationCallback
using System.Net.Sockets;         // Required for AddressFamily
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates; // Required for X509Certificate and X509Chain
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using Microsoft.Identity.Client;
using Serilog.Data;
using Serilog.Parsing;
using Serilog.Sinks.File;


namespace Comunes
{
  /// <summary>
  /// All members are static, so every caller in the process shares the same log path, error
  /// dictionary, append buffer and session fields.
  /// </summary>
  public class FuncionesComunes
  {
    /// <summary>Salto de línea (como vbCrLf), que usan los comprobantes al armar textos.</summary>
    public const string vbCrLf = "\r\n";

    // Textos ocultos (mensaje de proceso cancelado y formato de fecha de los parámetros, que leen BEComproCon.Grabacion.cs y BEComproCon.Percepciones.cs):
    // se declaran sin su texto.
    public static readonly string gsPROCESO_CANCELADO;
    public static readonly string FormatoFecha;

    /// <summary>The whole number a value holds (BETesoreria passes the company number for Cuentas.CJEMPRESA).</summary>
    public static int EnteroEntreguemos(object valor) => NNInt32(valor);

    /// <summary>
    /// Created lazily by the LastErrors property and keyed by the info text WriteLog receives, so a
    /// second WriteLog with the same text makes Dictionary.Add throw, and WriteLog then falls back
    /// to ArchLog.
    /// </summary>
    private static Dictionary<string, Exception> LastErrors_;
    /// <summary>
    /// Endpoint that EnviarFenriTec posts the JSON message to; FenriTecApiKey goes with it in the
    /// X-Api-Key header.
    /// </summary>
    private const string FenriTecUrl    = "https://mailapi.example/mail/enviar";
    private const string FenriTecApiKey = "<mail-api-key>";

    public static bool IsValidEmail(string email)
    {
      // Gets the match of "(@)(.+)$", where group 1 is the "@" and group 2 is everything after it.
      // IdnMapping.GetAscii converts group 2 and throws ArgumentException on an invalid label,
      // which the catch below handles.
      string DomainMapper(Match match)
      {
        IdnMapping idn = new IdnMapping();
        string domainName = idn.GetAscii(match.Groups[2].Value);
        return match.Groups[1].Value + domainName;
      }

      // Null, empty and whitespace-only input is rejected before any regex runs.
      if (string.IsNullOrWhiteSpace(email))
      {
        return false;
      }

      // 1) IDN -> Punycode en el dominio (con timeout)
      try
      {
        email = Regex.Replace(
          input: email,
          pattern: "(@)(.+)$",
          evaluator: DomainMapper,
          options: RegexOptions.None,
          matchTimeout: TimeSpan.FromMilliseconds(200)
        );
      }
      catch (RegexMatchTimeoutException)
      {
        return false;
      }
      catch (ArgumentException)
      {
        return false;
      }

      try
      {
        // The pattern needs non-@, non-space characters, an @, then a domain with at least one dot
        // between non-empty parts. It checks no lengths and no allowed characters beyond that.
        return Regex.IsMatch(
          input: email,
          pattern: @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
          options: RegexOptions.IgnoreCase,
          matchTimeout: TimeSpan.FromMilliseconds(250)
        );
      }
      catch (RegexMatchTimeoutException)
      {
        return false;
      }
    }

    /// <summary>
    /// Uppercase hexadecimal with no padding. Negative numbers give their two's-complement form:
    /// 255 gives "FF" and -1 gives "FFFFFFFF".
    /// </summary>
    public static string Hex(int nume)
    {
      return nume.ToString("X");
    }

    /// <summary>
    /// Null text throws NullReferenceException; pass it through NNString first if it may be null.
    /// </summary>
    public static int Len(string texto)
    {
      return texto.Length;
    }

    /// <summary>
    /// Clamps the length to the text's length, so Right("abc", 5) gives "abc". Null text or a
    /// negative length throws.
    /// </summary>
    public static string Right(string texto, int largo)
    {
      if (texto.Length < largo)
      {
        largo = texto.Length;
      }
      return texto.Substring(texto.Length - largo, largo);
    }

    /// <summary>
    /// Null gives an empty string and an over-long length is clamped: Left("abcdef", 3) is "abc"
    /// and Left("ab", 5) is "ab". A negative length still throws from Substring.
    /// </summary>
    public static string Left(string texto, int largo)
    {
      if (texto != null)
      {
        if (texto.Length < largo)
        {
          largo = texto.Length;
        }
        return texto.Substring(0, largo);
      }
      return "";
    }

    /// <summary>
    /// Encodes with Encoding.Default and returns the first byte, so the result depends on the
    /// runtime's default encoding; for a multi-byte character it is only the first byte. Empty or
    /// null input throws.
    /// </summary>
    public static short Asc(string str)
    {
      return Convert.ToInt16(Encoding.Default.GetBytes(str)[0]);
    }

    /// <summary>
    /// Case-sensitive replacement of every occurrence. A null str1 throws, and an empty str2 makes
    /// String.Replace throw ArgumentException.
    /// </summary>
    public static string Replace(string str1, string str2, string str3)
    {
      return str1.Replace(str2, str3);
    }

    /// <summary>
    /// Null counts as numeric. Anything else is tested with double.TryParse on its ToString() under
    /// the current culture, so separators follow that culture.
    /// </summary>
    public static bool IsNumeric(object obj)
    {
      if (obj == null)
      {
        return true;
      }
      double num;
      return double.TryParse(obj.ToString(), out num);
    }

    /// <summary>
    /// Returns largo spaces; a negative count makes PadLeft throw.
    /// </summary>
    public static string Space(int largo)
    {
      return "".PadLeft(largo, ' ');
    }

    public static DateTime Now()
    {
      return DateTime.Now;
    }

    /// <summary>
    /// Parses with NumberStyles.Any and the invariant culture, so "." is the decimal point and ","
    /// a thousands separator: "1,234.5" gives 1234.5 and "12,5" gives 125. TryParse takes the whole
    /// string, so "12abc" gives 0. Null or unparsable input gives 0, and the catch covers a
    /// ToString that throws.
    /// </summary>
    public static double Val(object obj)
    {
      double result = 0.0;
      try
      {
        if (!(obj == null))
        {
          double.TryParse(obj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }
      }
      catch
      {
        result = 0.0;
      }
      return result;
    }

    /// <summary>
    /// Upper-cases under the current culture's rules; Lcase below lower-cases the same way. Null
    /// throws.
    /// </summary>
    public static string Ucase(string str)
    {
      return str.ToUpper();
    }

    public static string Lcase(string str)
    {
      return str.ToLower();
    }

    /// <summary>
    /// 1-based substring with the length cut to what remains. Mid("abcdef", 3, 2) is "cd". For
    /// Mid("abcdef", 5, 10), largo is cut to 6-5+1=2, giving "ef". Null or empty text, a start
    /// outside 1..Length, or largo ≤ 0 gives "" instead of throwing.
    /// </summary>
    public static string Mid(string texto, int start, int largo)
    {
      if (texto == null || texto.Length == 0 || start > texto.Length || start <= 0 || largo <= 0)
      {
        return "";
      }
      if (largo + start - 1 > texto.Length)
      {
        largo = texto.Length - start + 1;
      }
      return texto.Substring(start - 1, largo);
    }

    /// <summary>
    /// The rest of the text from the 1-based start: Mid("abcdef", 3) is "cdef". The same cases as
    /// the three-argument form give "".
    /// </summary>
    public static string Mid(string texto, int start)
    {
      if (texto == null || texto.Length == 0 || start > texto.Length || start <= 0)
      {
        return "";
      }
      return texto.Substring(start - 1);
    }

    /// <summary>
    /// Case-insensitive search, with both sides upper-cased in the current culture. It returns a
    /// 1-based position, or 0 when not found because IndexOf's -1 plus one is 0. InStr(3, "abcabc",
    /// "A") searches from index 2 and gives 4. An empty str2 gives start. A start below 1 or beyond
    /// the length plus one makes IndexOf throw.
    /// </summary>
    public static int InStr(int start, string str1, string str2)
    {
      int result;
      if (str1 == null || str2 == null)
      {
        result = 0;
      }
      else
      {
        int num = str1.ToUpper().IndexOf(str2.ToUpper(), start - 1) + 1;
        if (num < 0)
        {
          num = 0;
        }
        result = num;
      }
      return result;
    }

    /// <summary>
    /// Same search from position 1: InStr("abc", "C") is 3, a missing text gives 0, an empty str2
    /// gives 1. ExtractTexto and ExtractValor treat 0 as not found.
    /// </summary>
    public static int InStr(string str1, string str2)
    {
      int result;
      if (str1 == null || str2 == null)
      {
        result = 0;
      }
      else
      {
        int num = str1.ToUpper().IndexOf(str2.ToUpper()) + 1;
        if (num < 0)
        {
          num = 0;
        }
        result = num;
      }
      return result;
    }

    /// <summary>
    /// Goes through NNString, so null and DBNull give an empty string rather than throwing.
    /// </summary>
    public static string Trim(string str)
    {
      return FuncionesComunes.NNString(str).Trim();
    }

    /// <summary>
    /// The caller evaluates both options before the call, unlike a conditional expression. The
    /// result is object, so callers cast it back.
    /// </summary>
    public static object IIf(bool Condicion, object Opcion1, object Opcion2)
    {
      object result;
      if (Condicion)
      {
        result = Opcion1;
      }
      else
      {
        result = Opcion2;
      }
      return result;
    }

    /// <summary>
    /// Hashes the text's bytes under Encoding.Default and writes each of the 16 bytes as two
    /// lowercase hex digits, 32 characters in all. GetMd5HashNew uses UTF-8, so the two agree only
    /// where the default encoding produces the same bytes. Null input throws.
    /// </summary>
    public static string GetMd5Hash(string input)
    {
      byte[] array = MD5.Create().ComputeHash(Encoding.Default.GetBytes(input));
      StringBuilder stringBuilder = new StringBuilder();
      for (int i = 0; i < array.Length; i++)
      {
        stringBuilder.Append(array[i].ToString("x2"));
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Same 32-character lowercase hex form, but from UTF-8 bytes and with an MD5 instance the
    /// caller owns and may reuse across calls.
    /// </summary>
    public static string GetMd5HashNew(MD5 md5Hash, string input)
    {
      byte[] array = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
      StringBuilder stringBuilder = new StringBuilder();
      for (int i = 0; i < array.Length; i++)
      {
        stringBuilder.Append(array[i].ToString("x2"));
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns the trimmed contents of system.conf in LOCAL_PATH, or "" when that file is absent.
    /// Reading LOCAL_PATH creates its folder if needed.
    /// </summary>
    public static string GetAnyDeskID()
    {
      string result = "";
      if (File.Exists(FuncionesComunes.LOCAL_PATH + "system.conf"))
      {
        result = File.ReadAllText(FuncionesComunes.LOCAL_PATH + "system.conf").Trim();
      }
      return result;
    }

    /// <summary>
    /// Tries each address in turn with WebClient and takes the first run of four digit groups from
    /// the first usable reply. A WebException on one address moves on to the next. A reply that
    /// starts with the third address's own text counts as unusable. Any other exception, including
    /// a reply with no match (Matches()[0] fails), gives the error text in the catch.
    /// </summary>
    public static string GetIPExterna()
    {
      string result = "";
      List<string> list = new List<string>();
      bool flag = false;
      list.Add("https://api.ipify.org");
      list.Add("https://ipext.example");
      list.Add("http://2ip.ru");
      try
      {
        foreach (string address in list)
        {
          flag = false;
          WebClient webClient = new WebClient();
          webClient.Headers.Add("User-Agent", "MelvaZa ERP");
          string text;
          try
          {
            text = webClient.DownloadString(address);
          }
          catch (WebException)
          {
            flag = true;
            continue;
          }
          if (text.StartsWith("http://2ip.ru"))
          {
            flag = true;
          }
          else
          {
            result = new Regex("[0-9]{1,5}.[0-9]{1,5}.[0-9]{1,5}.[0-9]{1,5}").Matches(text)[0].ToString();
            break;
          }
        }
        // flag reflects only the last address tried, because it is reset at the top of each pass.
        // If the loop ends without a break, the last attempt failed and the result becomes that
        // address text instead of an IP.
        bool flag2 = flag;
        if (flag2)
        {
          result = "http://2ip.ru";
        }
      }
      catch
      {
        result = "ERR: 2ip.ru";
      }
      return result;
    }

    /// <summary>
    /// Joins the type of every interface whose status is Up, each followed by ";", for example
    /// "Ethernet;Loopback;". An empty string means none is up.
    /// </summary>
    public static string GetNetworkStatus()
    {
      string text = "";
      NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
      foreach (NetworkInterface networkInterface in allNetworkInterfaces)
      {
        if (networkInterface.OperationalStatus == OperationalStatus.Up)
        {
          text = text + networkInterface.NetworkInterfaceType.ToString() + ";";
        }
      }
      return text;
    }

    /// <summary>
    /// On anything but Windows this is PUBLIC_PATH. On Windows it is the per-user local application
    /// data folder plus a product subfolder. It ends with the separator, so callers append a file
    /// name directly, as ArchLog does. The folder is created on any read that finds it missing.
    /// </summary>
    public static string LOCAL_PATH
    {
      get
      {
        bool flag = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        string result;
        if (flag)
        {
          result = FuncionesComunes.PUBLIC_PATH;
        }
        else
        {
          string text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
          text = text + FuncionesComunes.SB + "MELVAZA ERP" + FuncionesComunes.SB;
          bool flag2 = !Directory.Exists(text);
          if (flag2)
          {
            Directory.CreateDirectory(text);
          }
          result = text;
        }
        return result;
      }
    }

    /// <summary>
    /// Builds a machine-wide folder path ending in a separator. On Windows it is the root of the
    /// common application data path plus ProgramData, on macOS Library under the documents folder,
    /// and elsewhere etc under the root. The folder is created when missing, and a failure to
    /// create it throws out of the getter.
    /// </summary>
    public static string PUBLIC_PATH
    {
      get
      {
        string text = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        bool flag = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        if (flag)
        {
          text = text + "ProgramData" + FuncionesComunes.SB;
        }
        else
        {
          bool flag2 = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
          if (flag2)
          {
            // On macOS the root of the common data path is discarded and the user's documents
            // folder is used instead.
            text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + FuncionesComunes.SB + "Library" + FuncionesComunes.SB;
          }
          else
          {
            text = text + "etc" + FuncionesComunes.SB;
          }
        }
        bool flag3 = !Directory.Exists(text);
        if (flag3)
        {
          Directory.CreateDirectory(text);
        }
        return text;
      }
    }

    /// <summary>
    /// Per-user roaming application data folder plus a product subfolder, created if missing.
    /// Unlike LOCAL_PATH it does not vary by platform.
    /// </summary>
    public static string ROAMING_PATH
    {
      get
      {
        string text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        text = text + FuncionesComunes.SB + "MELVAZA ERP" + FuncionesComunes.SB;
        bool flag = !Directory.Exists(text);
        if (flag)
        {
          Directory.CreateDirectory(text);
        }
        return text;
      }
    }

    /// <summary>
    /// Documents folder plus its own subfolder name, created if missing and ending in the
    /// separator.
    /// </summary>
    public static string MYDOCS_PATH
    {
      get
      {
        string text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        text = text + FuncionesComunes.SB + "MELVAZA" + FuncionesComunes.SB;
        bool flag = !Directory.Exists(text);
        if (flag)
        {
          Directory.CreateDirectory(text);
        }
        return text;
      }
    }

    /// <summary>
    /// Creates the dictionary on first read, so callers never get null. WriteLog adds to it, and
    /// nothing in this class removes entries.
    /// </summary>
    public static Dictionary<string, Exception> LastErrors
    {
      get
      {
        bool flag = FuncionesComunes.LastErrors_ == null;
        if (flag)
        {
          FuncionesComunes.LastErrors_ = new Dictionary<string, Exception>();
        }
        return FuncionesComunes.LastErrors_;
      }
    }

    public static string GetIPAddress()
    {
      string text = "";
      try
      {
        IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
        foreach (IPAddress ipaddress in addressList)
        {
          bool flag = ipaddress.AddressFamily == AddressFamily.InterNetwork;
          if (flag)
          {
            text = text + ipaddress.ToString() + ";";
          }
        }
        bool flag2 = FuncionesComunes.Len(text) > 3;
        if (flag2)
        {
          text = FuncionesComunes.Left(text, FuncionesComunes.Len(text) - 1);
        }
      }
      catch (Exception ex)
      {
        text = ex.Message;
      }
      return text;
    }

    /// <summary>
    /// Writes a new zip at archivoSalida, overwriting any existing file, with one entry named after
    /// the input file's name and no folders. The using order matters: the archive is disposed
    /// before its output stream, so its directory is written before the file closes.
    /// </summary>
    public static void ComprimirArchivo(string archivoEntrada, string archivoSalida)
    {
      using (FileStream fileStream = new FileStream(archivoEntrada, FileMode.Open, FileAccess.Read))
      using (FileStream fileStream2 = new FileStream(archivoSalida, FileMode.Create, FileAccess.Write))
      using (ZipArchive zipArchive = new ZipArchive(fileStream2, ZipArchiveMode.Create))
      {
        using (Stream stream = zipArchive.CreateEntry(Path.GetFileName(archivoEntrada)).Open())
        {
          fileStream.CopyTo(stream);
        }
      }
    }

    /// <summary>
    /// Extracts every entry under the folder archivoSalida and overwrites existing files. Each
    /// entry's full path is resolved and compared with the destination plus a trailing separator.
    /// An entry such as "../x.txt" that resolves outside the folder stops the extraction with
    /// IOException, and entries already extracted stay on disk.
    /// </summary>
    public static void DescomprimirArchivo(string archivoEntrada, string archivoSalida)
    {
      using (ZipArchive zipArchive = ZipFile.OpenRead(archivoEntrada))
      {
        foreach (ZipArchiveEntry zipArchiveEntry in zipArchive.Entries)
        {
          string text = Path.GetFullPath(Path.Combine(archivoSalida, zipArchiveEntry.FullName));
          // The added separator keeps a sibling folder such as "out2" from passing the prefix test
          // for "out".
          string destino = Path.GetFullPath(archivoSalida).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
          if (!text.StartsWith(destino, StringComparison.Ordinal))
          {
            throw new IOException("Entrada fuera del directorio de destino: " + zipArchiveEntry.FullName);
          }
          // An entry with an empty Name is a directory entry and only creates that folder.
          bool flag = string.IsNullOrEmpty(zipArchiveEntry.Name);
          if (flag)
          {
            Directory.CreateDirectory(text);
          }
          else
          {
            zipArchiveEntry.ExtractToFile(text, true);
          }
        }
      }
    }

    /// <summary>
    /// Converts an INI file into an XML settings file once; it does nothing when the INI is missing
    /// or the XML already exists. Each [section] becomes an element named ARR plus the section name
    /// under a VALORES root, with spaces turned into underscores, so "[Mi Seccion]" becomes
    /// ARRMi_Seccion. Of the keys, only C0, K0, P0 and X0 (in any case) are kept, and C0's value is
    /// stored through EncriptadorWS.EncriptarCadena. Any error is swallowed and no XML is written.
    /// </summary>
    public static void EGIniToXML(string IniPath, string XMLPath)
    {
      bool flag = !File.Exists(IniPath);
      if (!flag)
      {
        bool flag2 = File.Exists(XMLPath);
        if (!flag2)
        {
          XmlDocument xmlDocument = new XmlDocument();
          XmlNode xmlNode = xmlDocument.CreateElement("VALORES");
          XmlNode xmlNode2 = null;
          try
          {
            StreamReader streamReader = new StreamReader(IniPath);
            string text = null;
            do
            {
              text = streamReader.ReadLine();
              bool flag3 = text != null;
              if (flag3)
              {
                bool flag4 = text.StartsWith("[");
                if (flag4)
                {
                  text = text.Replace("[", "");
                  text = text.Replace("]", "");
                  text = text.Replace(" ", "_");
                  xmlNode2 = xmlDocument.CreateElement("ARR" + text);
                  xmlNode.AppendChild(xmlNode2);
                }
                else
                {
                  // The key is the text before the first "=". A line without "=", a blank line
                  // included, makes Substring throw, and the empty catch then ends the whole
                  // conversion.
                  string s = text.Substring(0, text.IndexOf("="));
                  bool flag5 = s.ToUpper() == "C0" || s.ToUpper() == "K0" || s.ToUpper() == "P0" || s.ToUpper() == "X0";
                  if (flag5)
                  {
                    XmlNode xmlNode3 = xmlDocument.CreateElement(s);
                    bool flag6 = xmlNode3.Name == "C0";
                    if (flag6)
                    {
                      xmlNode3.InnerText = EncriptadorWS.EncriptarCadena(text.Substring(text.IndexOf("=") + 1));
                    }
                    else
                    {
                      xmlNode3.InnerText = text.Substring(text.IndexOf("=") + 1);
                    }
                    xmlNode2.AppendChild(xmlNode3);
                  }
                }
              }
            }
            while (text != null);
            streamReader.Close();
            // The root is attached only after all lines are read, so a failure part-way saves
            // nothing.
            xmlDocument.AppendChild(xmlNode);
            xmlDocument.Save(XMLPath);
            xmlDocument = null;
          }
          catch (Exception)
          {
          }
        }
      }
    }

    /// <summary>
    /// Copies the children of /Datos.xml/Detalles into a new document under a VALORES root. After
    /// saving, it renames the input with an .OK suffix so it is not converted again. Like
    /// EGIniToXML it does nothing when the input is missing or the output already exists. The
    /// start, success and errors are appended to ArchLog.
    /// </summary>
    public static void BWXMLToSabioXML(string IniPath, string XMLPath)
    {
      bool flag = !File.Exists(IniPath);
      if (!flag)
      {
        bool flag2 = File.Exists(XMLPath);
        if (!flag2)
        {
          FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, FuncionesComunes.Now() + " BWXMLToSabioXML Entrada: " + IniPath + " Salida: " + XMLPath + "\r\n", 512);
          XmlDocument xmlDocument = new XmlDocument();
          XmlDocument xmlDocument2 = new XmlDocument();
          XmlNode xmlNode = xmlDocument2.CreateElement("VALORES");
          try
          {
            xmlDocument.Load(IniPath);
            foreach (XmlNode xmlNode2 in xmlDocument.SelectNodes("/Datos.xml/Detalles/*"))
            {
              XmlNode xmlNode3 = xmlDocument2.ImportNode(xmlNode2, true);
              bool flag3 = xmlNode3.Name == "Producto";
              if (flag3)
              {
                // Inside each Producto, ProNumeri is renamed BWPRONUMERI, and an element whose
                // name starts with Cbx gets its underscores replaced by "d", so Cbx_Tipo becomes
                // CbxdTipo.
                for (int i = 0; i < xmlNode3.ChildNodes.Count; i++)
                {
                  XmlNode xmlNode4 = xmlNode3.ChildNodes[i];
                  bool flag4 = xmlNode4.Name == "ProNumeri";
                  if (flag4)
                  {
                    XmlNode xmlNode5 = xmlDocument2.CreateElement("BWPRONUMERI");
                    // Only the first child of ProNumeri, its text in the usual case, is carried
                    // over to the new element.
                    xmlNode5.AppendChild(xmlDocument2.ImportNode(xmlNode4.ChildNodes[0], true));
                    // ReplaceChild keeps the position in ChildNodes, so the index loop stays
                    // aligned. xmlNode4 still refers to the removed node, so the Cbx test below
                    // sees the old name.
                    xmlNode3.ReplaceChild(xmlNode5, xmlNode4);
                  }
                  bool flag5 = xmlNode4.Name.StartsWith("Cbx");
                  if (flag5)
                  {
                    XmlNode xmlNode6 = xmlDocument2.CreateElement(xmlNode4.Name.Replace("_", "d"));
                    foreach (object obj in xmlNode4.ChildNodes)
                    {
                      XmlNode xmlNode7 = (XmlNode)obj;
                      xmlNode6.AppendChild(xmlDocument2.ImportNode(xmlNode7, true));
                    }
                    xmlNode3.ReplaceChild(xmlNode6, xmlNode4);
                  }
                }
              }
              xmlNode.AppendChild(xmlNode3);
            }
            xmlDocument2.AppendChild(xmlNode);
            xmlDocument2.Save(XMLPath);
            xmlDocument2 = null;
            // The rename runs only after a successful save. If File.Move throws, for example
            // because an .OK file already exists, the error is logged but the XML output stays, so
            // later calls skip this input because the output exists.
            File.Move(IniPath, IniPath + ".OK");
            FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, FuncionesComunes.Now() + " Archivo depositado en el directorio de entrada (XML Sabio)\r\n", 512);
          }
          catch (Exception ex)
          {
            FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, FuncionesComunes.Now() + " Error -> " + ex.Message + "\r\n", 512);
          }
        }
      }
    }

    /// <summary>
    /// Lists, one per ValorSec row, the child element names under the Tipo element that start with
    /// Tipo, using LeerSecciones. The table is named Tipo. An error text from LeerSecciones is
    /// dropped unless it happens to start with Tipo.
    /// </summary>
    public static DataTable GetTareas(string sPath, string Tipo = "")
    {
      DataTable dataTable = new DataTable(Tipo);
      dataTable.Columns.Add("ValorSec", Type.GetType("System.String"));
      string[] array = FuncionesComunes.LeerSecciones(sPath, Tipo);
      foreach (string text in array)
      {
        bool flag = !string.IsNullOrEmpty(text);
        if (flag)
        {
          bool flag2 = text.StartsWith(Tipo);
          if (flag2)
          {
            DataRow dataRow = dataTable.NewRow();
            dataRow["ValorSec"] = text;
            dataTable.Rows.Add(dataRow);
          }
        }
      }
      return dataTable;
    }

    /// <summary>Valor inicial de las propiedades de texto de las tablas: vacío, como en las tablas que lo escriben.</summary>
    public const string STR_DEFAULT = "";

    /// <summary>
    /// Separador entre las partes de un nombre (BEArchivosTransacc, BEAsistente). Su texto no forma parte del
    /// código: se declara sin él.
    /// </summary>
    public static readonly string SEP;

    /// <summary>
    /// Textos que BE_Stock lee de aquí (filtro "todos" de Eliminar/Modificar, las operaciones de ABM, el
    /// mensaje de resultado, el texto vacío). Sus textos no forman parte del código: se declaran sin ellos.
    /// </summary>
    public static readonly string cTodos;
    public static readonly string cOPERACIONAGREGAR;
    public static readonly string cOPERACIONMODIFICAR;
    public static readonly string cOPERACIONELIMINAR;
    public static readonly string cERRORES;
    public static string vacio() => null;
    public static string QTB() => null;

    /// <summary>
    /// Returns a backslash when the OS version text begins with "Microsoft" or "Windows", as it
    /// does on Windows, and "/" otherwise. Every path property here joins folders with it.
    /// </summary>
    public static string SB
    {
      get
      {
        bool flag = Environment.OSVersion.VersionString.StartsWith("Microsoft");
        if (flag)
        {
          return "\\";
        }
        bool flag2 = Environment.OSVersion.VersionString.StartsWith("Windows");
        if (flag2)
        {
          return "\\";
        }
        return "/";
      }
    }

    /// <summary>
    /// On Windows a backslash is appended to the base directory; elsewhere the directory is
    /// returned as the runtime gives it.
    /// </summary>
    public static string APP_PATH
    {
      get
      {
        string text = AppDomain.CurrentDomain.BaseDirectory;
        bool flag = Environment.OSVersion.VersionString.StartsWith("Microsoft");
        if (flag)
        {
          text += "\\";
        }
        return text;
      }
    }

    /// <summary>
    /// On Windows every "/" becomes "\". Elsewhere the path is returned unchanged, so backslashes
    /// are never turned into slashes.
    /// </summary>
    public static string Barras(string sPath)
    {
      bool flag = Environment.OSVersion.VersionString.StartsWith("Microsoft");
      string result;
      if (flag)
      {
        result = sPath.Replace("/", "\\");
      }
      else
      {
        result = sPath;
      }
      return result;
    }

    /// <summary>
    /// Always appends a timestamped line to sArch through AppendStrFile. When StreamActivo is
    /// "MyLogger" it first sends the line to MyLogger.logger: at Error level when it contains
    /// "ERROR" in any case, otherwise at Information. sLine is passed as a Serilog message template
    /// with sArch as its argument, so text in braces is read as a placeholder.
    /// </summary>
    public static void WriteServiceLog(string sArch, string sLine, bool conSeparador = false)
    {
      bool flag = FuncionesComunes.StreamActivo == "MyLogger";
      if (flag)
      {
        bool flag2 = sLine.ToUpper().Contains("ERROR");
        if (flag2)
        {
          MyLogger.logger.Error(sLine + "\r\n", new object[]
          {
            sArch
          });
        }
        else
        {
          MyLogger.logger.Information(sLine + "\r\n", new object[]
          {
            sArch
          });
        }
      }
      string text = FuncionesComunes.Now().ToString() + " " + sLine;
      bool flag3 = conSeparador;
      if (flag3)
      {
        // With conSeparador a row of 80 asterisks goes on the line before the entry.
        text = new string('*', 80) + "\r\n" + text;
      }
      FuncionesComunes.AppendStrFile(sArch, text + "\r\n", 512);
    }

    /// <summary>
    /// Appends sLine to sPath. If the file is larger than nKb thousand bytes it is first renamed to
    /// sPath_yyyyMMddHHmm.old, and the line starts a new file. With the default 512, a 600,000-byte
    /// file (600 &gt; 512) is rotated. If a rotation's .old name already exists, MoveTo throws,
    /// that error is swallowed, and the line goes to the existing file. Write errors are swallowed
    /// too.
    /// </summary>
    public static void AppendStrFile(string sPath, string sLine, int nKb = 512)
    {
      try
      {
        FileInfo fileInfo = new FileInfo(sPath);
        lock (fileInfo)
        {
          // Size is divided by 1000, not 1024: a limit of 512 means 512,000 bytes.
          bool flag = fileInfo.Exists && (double)fileInfo.Length / 1000.0 > (double)nKb;
          if (flag)
          {
            fileInfo.MoveTo(string.Concat(new string[]
            {
              sPath,
              "_",
              FuncionesComunes.Now().Year.ToString(),
              FuncionesComunes.Now().Month.ToString("00"),
              FuncionesComunes.Now().Day.ToString("00"),
              FuncionesComunes.Now().Hour.ToString("00"),
              FuncionesComunes.Now().Minute.ToString("00"),
              ".old"
            }));
          }
        }
      }
      catch
      {
      }
      try
      {
        File.AppendAllText(sPath, sLine);
      }
      catch
      {
      }
      finally
      {
        // Runs even when the write failed, so sAppendStr grows with every line for the life of the
        // process.
        FuncionesComunes.sAppendStr += sLine;
      }
    }

    /// <summary>
    /// Returns the most recent date, at midnight, that falls on dow, counting today. On a Wednesday
    /// (3), asking for Friday (5) gives 3-5=-2, plus 7 = 5 days back, so last Friday. Asking for
    /// Wednesday gives today.
    /// </summary>
    public static DateTime UltimoDia(DayOfWeek dow)
    {
      DateTime today = DateTime.Today;
      int num = today.DayOfWeek - dow;
      bool flag = num < 0;
      if (flag)
      {
        num = 7 + num;
      }
      return today.AddDays((double)(0 - num));
    }

    /// <summary>
    /// Upper-cases both the words and the text so the test ignores case. It builds the trie on
    /// every call and returns true when Find yields at least one result. A null text or word
    /// throws.
    /// </summary>
    public static bool AhoCorasickContains(string texto, string[] palabras)
    {
      AhoCorasick.Trie trie = new AhoCorasick.Trie();
      foreach (string text in palabras)
      {
        trie.Add(text.ToUpper());
      }
      trie.Build();
      return trie.Find(texto.ToUpper()).Any<string>();
    }

    /// <summary>
    /// Joins each row's values with campoDelimitador and the rows with filaDelimitador, optionally
    /// after a header row of column names. Values use their default ToString() without quoting, so
    /// two columns A and B with a row (1, "x") give "A;B\r\n1;x". DBNull gives an empty field.
    /// </summary>
    public static string DataTableACsv(DataTable dt, bool incluyeHeaders, string filaDelimitador = "\r\n", string campoDelimitador = ";")
    {
      IEnumerable<string> collection = from row in dt.Rows.Cast<DataRow>()
      select string.Join(campoDelimitador, row.ItemArray);
      bool flag = incluyeHeaders;
      if (flag)
      {
        collection = new string[]
        {
          string.Join(campoDelimitador, from column in dt.Columns.Cast<DataColumn>()
          select column.ColumnName)
        }.Concat(collection);
      }
      return string.Join(filaDelimitador, collection);
    }

    /// <summary>
    /// Late-bound access by name, matched case-insensitively after trimming. Get tries a public
    /// field first, then a public property, passing args as its index. Let and Set write through
    /// FieldSet or ProperSet. Method invokes the first public method with that name, so overloads
    /// are not told apart. A name that matches nothing, or any exception, gives null, and a set
    /// always returns null.
    /// </summary>
    public static object CallByName(object target, string methodName, FuncionesComunes.CallType callType, params object[] args)
    {
      object result;
      try
      {
        switch (callType)
        {
          case FuncionesComunes.CallType.Get:
            {
              FieldInfo field = FuncionesComunes.GetField(methodName, ref target);
              bool flag = field != null;
              if (flag)
              {
                result = field.GetValue(target);
                return result;
              }
              PropertyInfo property = FuncionesComunes.GetProperty(methodName, ref target);
              bool flag2 = property != null;
              if (flag2)
              {
                result = property.GetValue(target, args);
                return result;
              }
              break;
            }
          case FuncionesComunes.CallType.Let:
          case FuncionesComunes.CallType.Set:
            {
              FieldInfo field2 = FuncionesComunes.GetField(methodName, ref target);
              bool flag3 = field2 != null;
              if (flag3)
              {
                FuncionesComunes.FieldSet(ref target, ref field2, args);
              }
              else
              {
                PropertyInfo property2 = FuncionesComunes.GetProperty(methodName, ref target);
                bool flag4 = property2 != null;
                if (flag4)
                {
                  FuncionesComunes.ProperSet(ref target, ref property2, args);
                }
              }
              break;
            }
          case FuncionesComunes.CallType.Method:
            {
              MethodInfo method = FuncionesComunes.GetMethod(methodName, ref target);
              bool flag5 = method != null;
              if (flag5)
              {
                result = method.Invoke(target, args);
                return result;
              }
              break;
            }
        }
        result = null;
      }
      catch
      {
        result = null;
      }
      return result;
    }

    /// <summary>
    /// Returns the first public field, instance or static, whose name equals PropertyName ignoring
    /// case and surrounding spaces, or null. GetProperty and GetMethod below do the same for
    /// properties and methods.
    /// </summary>
    public static FieldInfo GetField(string PropertyName, ref object target)
    {
      foreach (FieldInfo fieldInfo in target.GetType().GetFields())
      {
        bool flag = PropertyName.ToUpper().Trim() == fieldInfo.Name.ToUpper().Trim();
        if (flag)
        {
          return fieldInfo;
        }
      }
      return null;
    }

    public static PropertyInfo GetProperty(string PropertyName, ref object target)
    {
      foreach (PropertyInfo propertyInfo in target.GetType().GetProperties())
      {
        bool flag = PropertyName.ToUpper().Trim() == propertyInfo.Name.ToUpper().Trim();
        if (flag)
        {
          return propertyInfo;
        }
      }
      return null;
    }

    /// <summary>
    /// When several overloads share the name, whichever GetMethods lists first is returned.
    /// </summary>
    public static MethodInfo GetMethod(string MethodName, ref object target)
    {
      foreach (MethodInfo methodInfo in target.GetType().GetMethods())
      {
        bool flag = MethodName.ToUpper().Trim() == methodInfo.Name.ToUpper().Trim();
        if (flag)
        {
          return methodInfo;
        }
      }
      return null;
    }

    /// <summary>
    /// Converts args[0] to the property's type before setting it: strings through NNString (null
    /// becomes ""), booleans through NNBoolean, Int32 through NNInt32, Int16 through NNInt16. Any
    /// other type gets args[0] unchanged and throws if it does not fit. Unlike FieldSet there is no
    /// Int64 or Decimal branch. An empty args throws, which CallByName turns into null.
    /// </summary>
    public static void ProperSet(ref object target, ref PropertyInfo prop, params object[] args)
    {
      bool flag = prop.PropertyType == Type.GetType("System.String");
      if (flag)
      {
        prop.SetValue(target, FuncionesComunes.NNString(args[0]), null);
      }
      else
      {
        bool flag2 = prop.PropertyType == Type.GetType("System.Boolean");
        if (flag2)
        {
          prop.SetValue(target, FuncionesComunes.NNBoolean(args[0]), null);
        }
        else
        {
          bool flag3 = prop.PropertyType == Type.GetType("System.Int32");
          if (flag3)
          {
            prop.SetValue(target, FuncionesComunes.NNInt32(args[0]), null);
          }
          else
          {
            bool flag4 = prop.PropertyType == Type.GetType("System.Int16");
            if (flag4)
            {
              prop.SetValue(target, FuncionesComunes.NNInt16(args[0]), null);
            }
            else
            {
              prop.SetValue(target, args[0], null);
            }
          }
        }
      }
    }

    /// <summary>
    /// Same conversions as ProperSet, plus Int64 through NNInt64 and Decimal through NNDecimal.
    /// Decimal text is parsed under the current culture.
    /// </summary>
    public static void FieldSet(ref object target, ref FieldInfo field, params object[] args)
    {
      bool flag = field.FieldType == Type.GetType("System.String");
      if (flag)
      {
        field.SetValue(target, FuncionesComunes.NNString(args[0]));
      }
      else
      {
        bool flag2 = field.FieldType == Type.GetType("System.Boolean");
        if (flag2)
        {
          field.SetValue(target, FuncionesComunes.NNBoolean(args[0]));
        }
        else
        {
          bool flag3 = field.FieldType == Type.GetType("System.Int32");
          if (flag3)
          {
            field.SetValue(target, FuncionesComunes.NNInt32(args[0]));
          }
          else
          {
            bool flag4 = field.FieldType == Type.GetType("System.Int64");
            if (flag4)
            {
              field.SetValue(target, FuncionesComunes.NNInt64(args[0]));
            }
            else
            {
              bool flag5 = field.FieldType == Type.GetType("System.Int16");
              if (flag5)
              {
                field.SetValue(target, FuncionesComunes.NNInt16(args[0]));
              }
              else
              {
                bool flag6 = field.FieldType == Type.GetType("System.Decimal");
                if (flag6)
                {
                  field.SetValue(target, FuncionesComunes.NNDecimal(args[0]));
                }
                else
                {
                  field.SetValue(target, args[0]);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Null, DBNull, empty text and anything Convert.ToDateTime rejects give DateTime.MinValue,
    /// which SQLFecha and SQLHora write as NULL. Text is parsed under the current culture, so the
    /// order of day and month follows that culture.
    /// </summary>
    public static DateTime NNDateTime(object obj)
    {
      DateTime result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value || obj.ToString() == "";
        if (flag)
        {
          result = default(DateTime);
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          result = Convert.ToDateTime(obj);
        }
      }
      catch
      {
        result = default(DateTime);
      }
      return result;
    }

    /// <summary>
    /// Drops the time of day by formatting the value as a short date and parsing it again under the
    /// same current culture.
    /// </summary>
    public static DateTime NNDate(object obj)
    {
      return FuncionesComunes.NNDateTime(FuncionesComunes.NNDateTime(obj).ToShortDateString());
    }

    /// <summary>
    /// Null and DBNull give zero, and a DateTime keeps only its hour, minute and second. A string
    /// or integer is parsed with TimeSpan.TryParse on the text before the first space: "08:30:00
    /// extra" gives 8h30m, and an integer 5 gives five days. A failed parse throws
    /// InvalidCastException, which the catch turns into zero. Any other type must already be a
    /// TimeSpan, or the cast fails and zero is returned.
    /// </summary>
    public static TimeSpan NNTimeSpan(object obj)
    {
      TimeSpan result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value;
        if (flag)
        {
          result = default(TimeSpan);
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          bool flag3 = obj.GetType().Name.Contains("DateTime");
          if (flag3)
          {
            obj = new TimeSpan(FuncionesComunes.NNDateTime(obj).Hour, FuncionesComunes.NNDateTime(obj).Minute, FuncionesComunes.NNDateTime(obj).Second);
          }
          bool flag4 = obj.GetType().Name.Contains("Int") || obj.GetType().Name.Contains("String");
          if (flag4)
          {
            TimeSpan timeSpan;
            bool flag5 = TimeSpan.TryParse(obj.ToString().Split(new char[]
            {
              ' '
            })[0], out timeSpan);
            if (flag5)
            {
              result = timeSpan;
              return result;
            }
            throw new InvalidCastException("Invalid TimeSpan Format");
          }
          else
          {
            result = (TimeSpan)obj;
          }
        }
      }
      catch
      {
        result = default(TimeSpan);
      }
      return result;
    }

    /// <summary>
    /// Parses the value's text under the current culture. It allows currency symbols, thousands
    /// separators, signs and surrounding spaces, but not exponents. Null, DBNull and unparsable
    /// text give 0, because TryParse leaves its output at 0 on failure. In a comma-decimal culture
    /// "1.234,5" gives 1234.5.
    /// </summary>
    public static float NNSingle(object obj)
    {
      float result;
      try
      {
        float num = 0f;
        bool flag = obj != null && obj != DBNull.Value;
        if (flag)
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          float.TryParse(Convert.ToString(obj), NumberStyles.AllowCurrencySymbol | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture, out num);
        }
        result = num;
      }
      catch
      {
        result = 0f;
      }
      return result;
    }

    /// <summary>
    /// Same rules as NNSingle at double precision. Val uses the invariant culture instead, so in a
    /// comma-decimal culture "1,5" gives 1.5 here but 15 from Val.
    /// </summary>
    public static double NNDouble(object obj)
    {
      double result;
      try
      {
        double num = 0.0;
        bool flag = obj != null && obj != DBNull.Value;
        if (flag)
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          double.TryParse(Convert.ToString(obj), NumberStyles.AllowCurrencySymbol | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture, out num);
        }
        result = num;
      }
      catch
      {
        result = 0.0;
      }
      return result;
    }

    /// <summary>
    /// Same as NNDouble but exponents are also allowed, so "1E3" gives 1000. Unparsable text gives
    /// 0.
    /// </summary>
    public static decimal NNDecimal(object obj)
    {
      decimal result;
      try
      {
        decimal value = default(decimal);
        bool flag = obj != null && obj != DBNull.Value;
        if (flag)
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          decimal.TryParse(Convert.ToString(obj), NumberStyles.AllowCurrencySymbol | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture, out value);
        }
        result = value;
      }
      catch
      {
        result = 0m;
      }
      return result;
    }

    /// <summary>
    /// Returns the value as a byte array, or null. DBNull is replaced by a boxed 0 whose cast
    /// fails, and any other value that is not a byte array fails the cast the same way.
    /// </summary>
    public static byte[] NNByte(object obj)
    {
      byte[] result;
      try
      {
        bool flag = obj == DBNull.Value;
        if (flag)
        {
          obj = 0;
        }
        result = (byte[])obj;
      }
      catch
      {
        result = null;
      }
      return result;
    }

    /// <summary>
    /// Goes through Val, so text is read with the invariant culture and then rounded by
    /// Convert.ToInt32 to the nearest even on ties: "2.5" gives 2, "3.5" gives 4, "1,234" gives
    /// 1234. Values outside the Int32 range overflow and give 0. true gives 0 because Val cannot
    /// parse "True".
    /// </summary>
    public static int NNInt32(object obj)
    {
      int result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value || string.IsNullOrEmpty(obj.ToString());
        if (flag)
        {
          result = 0;
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          obj = FuncionesComunes.Val(obj);
          result = Convert.ToInt32(obj);
        }
      }
      catch
      {
        result = 0;
      }
      return result;
    }

    /// <summary>
    /// Does not go through Val. Convert.ToInt16 parses text under the current culture and rejects
    /// decimals, so "12" gives 12 and "12.5" gives 0 through the catch, while a double 12.5 rounds
    /// to 12. Out-of-range values give 0. Booleans give 0 before conversion, so NNBoolean falls
    /// through to Convert.ToBoolean for them.
    /// </summary>
    public static short NNInt16(object obj)
    {
      short result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value || string.IsNullOrEmpty(obj.ToString()) || obj.GetType().Name.Contains("Boolean");
        if (flag)
        {
          result = 0;
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          result = Convert.ToInt16(obj);
        }
      }
      catch
      {
        result = 0;
      }
      return result;
    }

    /// <summary>
    /// Direct Convert.ToInt64: text must be a whole number in the current culture ("12.5" gives 0),
    /// a double is rounded to even, and out-of-range values give 0.
    /// </summary>
    public static long NNInt64(object obj)
    {
      long result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value || string.IsNullOrEmpty(obj.ToString());
        if (flag)
        {
          result = 0L;
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          result = Convert.ToInt64(obj);
        }
      }
      catch
      {
        result = 0L;
      }
      return result;
    }

    /// <summary>
    /// Null and DBNull give "". Any other value goes through Convert.ToString under the current
    /// culture, so a decimal 1.5 can come back as "1,5".
    /// </summary>
    public static string NNString(object obj)
    {
      string result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value;
        if (flag)
        {
          result = "";
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          result = ((obj == null) ? null : Convert.ToString(obj));
        }
      }
      catch
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// True when NNInt16 reads the value as a non-zero number, so "1", "-1" and 7 are true.
    /// Otherwise Convert.ToBoolean decides: it accepts "True" and "false" in any case and numeric
    /// zero as false. Text that is neither, such as "S" or "0.5", makes it throw, and the result is
    /// false.
    /// </summary>
    public static bool NNBoolean(object obj)
    {
      bool result;
      try
      {
        bool flag = obj == null || obj == DBNull.Value;
        if (flag)
        {
          result = false;
        }
        else
        {
          bool flag2 = obj.GetType().Name.Contains("String");
          if (flag2)
          {
            obj = obj.ToString();
          }
          bool flag3 = FuncionesComunes.NNInt16(obj) != 0;
          if (flag3)
          {
            result = true;
          }
          else
          {
            result = Convert.ToBoolean(obj);
          }
        }
      }
      catch
      {
        result = false;
      }
      return result;
    }

    /// <summary>
    /// Spells an amount. It formats the absolute value as nine integer digits and two decimals
    /// ("000000000.00") and reads three groups of three digits (millions, thousands, units) with
    /// Grupo, appending each group's scale word. Words come from the unidades, decenas, centenas
    /// and especiales tables filled at the start. The text always ends with the cents as two digits
    /// over 100. Any exception gives "ERROR".
    /// </summary>
    public static string ImporteEnLetras(double nImporte)
    {
      string[] unidades = new string[10];
      string[] especiales = new string[6];
      string[] decenas = new string[10];
      string[] centenas = new string[10];
      string texto;
      try
      {
        // Index 0 of each table stays null; the code below only reads indexes 1 to 9, or 1 to 5
        // for especiales.
        for (int i = 1; i <= 9; i++)
        {
          unidades[i] = "UNIDAD" + i.ToString();
          decenas[i] = "DECENA" + i.ToString();
          centenas[i] = "CENTENA" + i.ToString();
        }
        for (int i = 1; i <= 5; i++)
        {
          especiales[i] = "ESPECIAL" + (10 + i).ToString();
        }
        nImporte = Math.Abs(nImporte);
        string cadena = nImporte.ToString("000000000.00");
        texto = "";

        // Reads the digit at a 1-based position of cadena through Mid and Val. The decimal
        // separator is at position 10, so the groups only use positions 1 to 9.
        short Digito(int posicion)
        {
          return Convert.ToInt16(FuncionesComunes.Val(FuncionesComunes.Mid(cadena, posicion, 1)));
        }

        // Appends the words for the three digits starting at posicion and returns whether any of
        // them is non-zero; the caller uses that to decide whether to add the million or thousand
        // word. ultimo marks the units group. For 1234.50 (cadena "000001234.50"), the millions
        // group adds nothing; the thousands group "001" adds a shortened unit word and then the
        // thousand word; the units group "234" adds centenas[2], decenas[3], the connector and
        // unidades[4].
        bool Grupo(int posicion, bool ultimo)
        {
          bool hayValor = false;
          short digito = Digito(posicion);
          short siguiente;
          if (digito > 0)
          {
            hayValor = true;
            siguiente = Digito(posicion + 1);
            texto += centenas[digito];
            // A hundreds digit of 1 gets the extra suffix unless the next two digits are both
            // zero: 100 uses the plain word, 101 to 199 the suffixed one.
            if (digito == 1 && (siguiente != 0 || FuncionesComunes.Mid(cadena, posicion + 2, 1) != "0"))
            {
              texto += "SUFIJO_CIENTO";
            }
            texto += " ";
          }
          digito = Digito(posicion + 1);
          if (digito > 0)
          {
            hayValor = true;
            siguiente = Digito(posicion + 2);
            // Tens of 3 to 9, or any tens digit followed by a zero unit, use the plain tens word.
            // 11 to 15 use especiales, indexed by the unit, so 13 reads especiales[3]. 16 to 19
            // and 21 to 29 are a prefix plus the unit word.
            if (digito >= 3 || siguiente == 0)
            {
              texto += decenas[digito];
            }
            else if (digito == 1)
            {
              if (siguiente <= 5)
              {
                texto += especiales[siguiente];
              }
              else
              {
                texto = texto + "PREFIJO_DIECI" + unidades[siguiente];
              }
            }
            else if (digito == 2)
            {
              texto = texto + "PREFIJO_VEINTI" + unidades[siguiente];
            }
            // Only tens of 3 and up followed by a unit get the connector, as in 34. For 21 to 29
            // the unit is already joined to the prefix.
            if (digito >= 3 && siguiente > 0)
            {
              texto += " CONECTOR ";
            }
            else
            {
              texto += " ";
            }
          }
          digito = Digito(posicion + 2);
          if (digito > 0)
          {
            hayValor = true;
            short anterior = Digito(posicion + 1);
            // When the tens digit is 1 or 2, the unit was already written with the tens word, so
            // it is not written again.
            bool sinDecena = anterior < 1 || anterior > 2;
            if (ultimo)
            {
              if (sinDecena)
              {
                texto = texto + unidades[digito] + " ";
              }
            }
            else
            {
              if (sinDecena)
              {
                texto += unidades[digito];
              }
              // In the millions and thousands groups, a unit of 1 with no tens digit loses the
              // last character of the word just written.
              if (digito == 1 && anterior == 0)
              {
                texto = FuncionesComunes.Mid(texto, 1, FuncionesComunes.Len(texto) - 1);
              }
              if (sinDecena)
              {
                texto += " ";
              }
            }
          }
          return hayValor;
        }

        bool hayMillones = Grupo(1, false);
        if (hayMillones)
        {
          // A first group of exactly "001" takes the singular million word; any other non-zero
          // first group takes the plural.
          if (FuncionesComunes.Val(FuncionesComunes.Mid(cadena, 1, 3)) == 1.0)
          {
            texto += " MILLON_SINGULAR ";
          }
          else
          {
            texto += " MILLON_PLURAL ";
          }
        }
        bool hayMiles = Grupo(4, false);
        if (hayMiles)
        {
          texto += "MIL_SUFIJO ";
        }
        Grupo(7, true);
        // An integer part of zero replaces everything built so far with the zero word, so 0.75
        // gives the zero word, the connector text and "75/100".
        if (FuncionesComunes.Val(FuncionesComunes.Mid(cadena, 1, 9)) == 0.0)
        {
          texto = "CERO_TEXTO ";
        }
        // The cents are the last two characters of cadena, for example "50" for 1234.5, always
        // written with two digits.
        texto = texto + "CON_TEXTO " + Convert.ToInt16(FuncionesComunes.Mid(cadena, FuncionesComunes.Len(cadena) - 1)).ToString("00") + "/100";
      }
      catch
      {
        texto = "ERROR";
      }
      return texto;
    }

    /// <summary>
    /// Returns the names of all [section] lines in file order with the brackets removed, so
    /// "[Ventas]" gives "Ventas". The array starts with one slot, so a file with no sections gives
    /// a one-element array holding null. A read error gives a single "Error al leer ..." entry
    /// instead of throwing.
    /// </summary>
    public static string[] LeerSeccionesIni(string IniPath)
    {
      string[] array = null;
      Array.Resize<string>(ref array, 1);
      try
      {
        StreamReader streamReader = new StreamReader(IniPath);
        string text = null;
        int num = 0;
        do
        {
          text = streamReader.ReadLine();
          bool flag = text != null && text.StartsWith("[");
          if (flag)
          {
            text = text.Replace("[", "");
            text = text.Replace("]", "");
            Array.Resize<string>(ref array, num + 1);
            array[num] = text;
            num++;
          }
        }
        while (text != null);
        streamReader.Close();
      }
      catch (Exception ex)
      {
        array = new string[1];
        array[0] = "Error al leer " + IniPath + ": " + ex.Message;
      }
      return array;
    }

    /// <summary>
    /// XML counterpart of LeerSeccionesIni. It finds the first element named sRoot anywhere in the
    /// document and lists, in document order, the names of its children that have children of their
    /// own; leaf children are skipped. An empty result is a one-element array holding null. A load
    /// error, an invalid XPath or a missing sRoot (the foreach over a null node throws) gives a
    /// single "Error al leer" entry.
    /// </summary>
    public static string[] LeerSecciones(string XMLPath, string sRoot)
    {
      string[] array = null;
      int num = 0;
      Array.Resize<string>(ref array, 1);
      try
      {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.Load(XMLPath);
        foreach (XmlNode xmlNode in xmlDocument.SelectSingleNode("//" + sRoot))
        {
          bool hasChildNodes = xmlNode.HasChildNodes;
          if (hasChildNodes)
          {
            Array.Resize<string>(ref array, num + 1);
            array[num] = xmlNode.Name;
            num++;
          }
        }
      }
      catch (Exception ex)
      {
        array = new string[1];
        array[0] = "Error al leer " + XMLPath + ": " + ex.Message;
      }
      return array;
    }

    /// <summary>
    /// Same selection as LeerSecciones, but fills a TablaDeValores table. ValorSec holds the
    /// child's name and Descripcion the name without its first three characters, the ARR prefix
    /// EGIniToXML gives section elements, so "ARRVentas" gives "Ventas". Valor is left unset. A
    /// missing file or any error leaves the table empty or partly filled.
    /// </summary>
    public static DataTable LeerSeccionesDT(string XMLPath, string sRoot, string sName = "VALORES")
    {
      DataTable dataTable = FuncionesComunes.TablaDeValores(sName);
      try
      {
        bool flag = File.Exists(XMLPath);
        if (flag)
        {
          XmlDocument xmlDocument = new XmlDocument();
          xmlDocument.Load(XMLPath);
          foreach (XmlNode xmlNode in xmlDocument.SelectSingleNode("//" + sRoot))
          {
            bool hasChildNodes = xmlNode.HasChildNodes;
            if (hasChildNodes)
            {
              DataRow dataRow = dataTable.NewRow();
              dataRow["Descripcion"] = xmlNode.Name.Substring(3);
              dataRow["ValorSec"] = xmlNode.Name;
              dataTable.Rows.Add(dataRow);
            }
          }
        }
      }
      catch (Exception)
      {
      }
      return dataTable;
    }

    /// <summary>
    /// Returns the text of the first sClave element under the first sSeccion element anywhere in
    /// the document (XPath //sSeccion/sClave). A missing file, a missing node, or any load or XPath
    /// error returns sDefault. The file is loaded again on every call.
    /// </summary>
    public static string LeerValor(string XMLPath, string sSeccion, string sClave, string sDefault)
    {
      string result;
      try
      {
        bool flag = File.Exists(XMLPath);
        if (flag)
        {
          XmlDocument xmlDocument = new XmlDocument();
          xmlDocument.Load(XMLPath);
          XmlNode xmlNode = xmlDocument.SelectSingleNode("//" + FuncionesComunes.NNString(sSeccion) + "/" + FuncionesComunes.NNString(sClave));
          result = sDefault;
          if (xmlNode != null)
          {
            result = xmlNode.InnerText;
          }
        }
        else
        {
          return sDefault;
        }
      }
      catch
      {
        return sDefault;
      }
      return result;
    }

    /// <summary>
    /// Removes the first sValor element under the first sRoot element and saves the file; when
    /// either is missing nothing is written. With no file the document stays empty and nothing is
    /// found. Errors such as malformed XML reach the caller.
    /// </summary>
    public static bool BorrarValor(string XMLPath, string sRoot, string sValor)
    {
      XmlDocument xmlDocument = new XmlDocument();
      if (File.Exists(XMLPath))
      {
        xmlDocument.Load(XMLPath);
      }
      XmlNode xmlNode = xmlDocument.SelectSingleNode("//" + sRoot);
      XmlNode xmlNode2 = xmlDocument.SelectSingleNode("//" + sRoot + "/" + sValor);
      if (xmlNode2 != null)
      {
        xmlNode2.RemoveAll();
        xmlNode.RemoveChild(xmlNode2);
        xmlDocument.Save(XMLPath);
      }
      return false;
    }

    /// <summary>
    /// Creates or updates the element sClave under sSeccion and saves the file, creating the file
    /// when missing. A new document gets a root named after the file in upper case, so ventas.xml
    /// gives VENTAS. With sRoot, the section goes under the first sRoot element, which is created
    /// under the root when absent. Unlike the readers, this method lets exceptions such as
    /// malformed XML or an invalid element name reach the caller.
    /// </summary>
    public static bool GrabarValor(string XMLPath, string sSeccion, string sClave, string sValor, string sRoot = "")
    {
      XmlDocument xmlDocument = new XmlDocument();
      if (File.Exists(XMLPath))
      {
        xmlDocument.Load(XMLPath);
      }
      XmlNode xmlNode;
      if (xmlDocument.DocumentElement == null)
      {
        xmlNode = xmlDocument.CreateElement(FuncionesComunes.Ucase(Path.GetFileNameWithoutExtension(XMLPath)));
        xmlDocument.AppendChild(xmlNode);
      }
      if (!string.IsNullOrEmpty(sRoot))
      {
        xmlNode = xmlDocument.SelectSingleNode("//" + sRoot);
        if (xmlNode == null)
        {
          xmlNode = xmlDocument.CreateElement(sRoot);
          xmlDocument.DocumentElement.AppendChild(xmlNode);
        }
      }
      else
      {
        xmlNode = xmlDocument.DocumentElement;
      }
      // A path starting with // searches from the document root, not just below xmlNode, so a
      // sSeccion that already exists elsewhere is reused instead of a new one being made under
      // sRoot.
      XmlNode xmlNode2 = xmlNode.SelectSingleNode("//" + sSeccion);
      if (xmlNode2 == null)
      {
        xmlNode2 = xmlDocument.CreateElement(sSeccion);
        xmlNode.AppendChild(xmlNode2);
      }
      // The key lookup also searches the whole document, so it updates the first sClave under any
      // element named sSeccion.
      xmlNode = xmlDocument.SelectSingleNode("//" + sSeccion + "/" + sClave);
      if (xmlNode != null)
      {
        xmlNode.InnerText = sValor;
      }
      else
      {
        xmlNode = xmlDocument.CreateElement(sClave);
        xmlNode.InnerText = sValor;
        xmlNode2.AppendChild(xmlNode);
      }
      xmlDocument.Save(XMLPath);
      return false;
    }

    /// <summary>
    /// Finds the first line starting with "[" plus sSeccion, then returns the trimmed text after
    /// "=" of the first line in that section that contains sClave anywhere, stopping at the next
    /// header. Matching is loose: section "Ven" also matches "[Ventas]", and key "PRE" matches both
    /// "PRECIO=10" and "COMPRE=5", whichever comes first. A matching line without "=" returns the
    /// whole trimmed line. A missing file, section or key returns sDefault.
    /// </summary>
    public static string LeerValorIni(string IniPath, string sSeccion, string sClave, string sDefault)
    {
      string result = sDefault;
      try
      {
        StreamReader streamReader = new StreamReader(IniPath);
        string text = null;
        do
        {
          text = streamReader.ReadLine();
          bool flag = text != null && text.StartsWith("[" + sSeccion);
          if (flag)
          {
            text = streamReader.ReadLine();
            while (text != null && !text.StartsWith("["))
            {
              if (text.Contains(sClave))
              {
                result = text.Substring(text.IndexOf("=") + 1).Trim();
                break;
              }
              text = streamReader.ReadLine();
            }
            break;
          }
        }
        while (text != null);
        streamReader.Close();
      }
      catch (Exception)
      {
      }
      return result;
    }

    /// <summary>
    /// Rewrites the whole INI with sClave set to sValor in [sSeccion]. The first pass stores every
    /// line as "current header|line"; header lines are stored as "header|" with an empty rest. The
    /// second pass writes the lines back and replaces the target section's line whose key matches.
    /// If the key was never written, a header is appended when the section never appeared, followed
    /// by the key line. A missing file returns false and is not created.
    /// </summary>
    public static bool GrabarValorIni(string IniPath, string sSeccion, string sClave, string sValor)
    {
      try
      {
        StreamReader streamReader = new StreamReader(IniPath);
        string text = null;
        string[] array = null;
        Array.Resize<string>(ref array, 1);
        string seccion = "";
        int num = 0;
        do
        {
          text = streamReader.ReadLine();
          if (text != null)
          {
            if (text.StartsWith("["))
            {
              seccion = text;
              text = "";
            }
            Array.Resize<string>(ref array, num + 1);
            array[num] = seccion + "|" + text;
            num++;
          }
        }
        while (text != null);
        streamReader.Close();
        StreamWriter streamWriter = new StreamWriter(IniPath, false);
        bool grabado = false;
        string seccionActual = "";
        string encabezado = "[" + sSeccion + "]";
        foreach (string linea in array)
        {
          seccion = linea.Substring(0, linea.IndexOf("|"));
          string resto = linea.Substring(linea.IndexOf("|") + 1);
          // A stored line ending in "|" has an empty rest and is written as its header. If the
          // target section was just left without the key, the key line is written first, so it
          // lands at the end of that section.
          if (FuncionesComunes.Right(linea, 1) == "|")
          {
            if (!grabado && seccionActual == encabezado)
            {
              streamWriter.WriteLine(sClave + "=" + sValor);
              grabado = true;
              seccionActual = "";
            }
            streamWriter.WriteLine(seccion);
          }
          else if (seccion == encabezado)
          {
            seccionActual = seccion;
            // Exact, case-sensitive match on the text before "="; the section's other lines are
            // copied unchanged.
            if (resto.IndexOf("=") >= 0 && sClave == resto.Substring(0, resto.IndexOf("=")))
            {
              streamWriter.WriteLine(sClave + "=" + sValor);
              grabado = true;
            }
            else
            {
              streamWriter.WriteLine(resto);
            }
          }
          else
          {
            streamWriter.WriteLine(resto);
          }
        }
        // Here the target section is either absent, so its header is written now, or the last in
        // the file, so the key goes at the end.
        if (!grabado)
        {
          if (string.IsNullOrEmpty(seccionActual))
          {
            streamWriter.WriteLine(encabezado);
          }
          streamWriter.WriteLine(sClave + "=" + sValor);
        }
        streamWriter.Close();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public static DataTable LeerSeccionesIniEnDataTable(string sPath)
    {
      return FuncionesComunes.LeerSeccionesIniEnDataTable(sPath, null);
    }

    /// <summary>
    /// Fills a table with one ValorSec row per entry from LeerSeccionesIni, so an error text or a
    /// null entry also becomes a row. A table passed in is Reset, which removes its rows and
    /// columns before the column is added again.
    /// </summary>
    public static DataTable LeerSeccionesIniEnDataTable(string sPath, DataTable dt)
    {
      if (dt == null)
      {
        dt = new DataTable("SECCIONES");
      }
      else
      {
        dt.Reset();
      }
      dt.Columns.Add("ValorSec", Type.GetType("System.String"));
      foreach (string text in FuncionesComunes.LeerSeccionesIni(sPath))
      {
        DataRow dataRow = dt.NewRow();
        dataRow["ValorSec"] = text;
        dt.Rows.Add(dataRow);
      }
      return dt;
    }

    /// <summary>
    /// Returns every line of the first section whose header starts with "[" plus sSeccion, each
    /// followed by CRLF, up to the next header; comments and blank lines are included. A missing
    /// section or file gives "".
    /// </summary>
    public static string LeerValoresIni(string sPath, string sSeccion)
    {
      string result = "";
      try
      {
        StreamReader streamReader = new StreamReader(sPath);
        string text = null;
        do
        {
          text = streamReader.ReadLine();
          bool flag = text != null && text.StartsWith("[" + sSeccion);
          if (flag)
          {
            text = streamReader.ReadLine();
            while (text != null && !text.StartsWith("["))
            {
              result = result + text + "\r\n";
              text = streamReader.ReadLine();
            }
            break;
          }
        }
        while (text != null);
        streamReader.Close();
      }
      catch (Exception)
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// XML counterpart: returns a "Name = text" line with CRLF for each child of the first sSeccion
    /// element anywhere in the document. Comment or text children appear under names such as
    /// #comment or #text. A missing element or any error gives "".
    /// </summary>
    public static string LeerValores(string sPath, string sSeccion)
    {
      string result = "";
      try
      {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.Load(sPath);
        XmlNode xmlNode = xmlDocument.SelectSingleNode("//" + sSeccion);
        if (xmlNode != null && xmlNode.HasChildNodes)
        {
          foreach (XmlNode xmlNode2 in xmlNode.ChildNodes)
          {
            result = result + xmlNode2.Name + " = " + xmlNode2.InnerText + "\r\n";
          }
        }
      }
      catch (Exception)
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Looks up a key in a text such as "HOST=a; PORT=21". It splits on sSeparator and returns the
    /// trimmed text after sIgual in the first item that contains sClave anywhere, ignoring case.
    /// For "port" it checks "HOST=a", then "PORT=21", and returns "21". Matching by containment
    /// means "ID" also matches "USERID=5". A matching item without sIgual gives "", and no match
    /// gives sDefault. sText is never changed.
    /// </summary>
    public static string ExtractTexto(ref string sText, string sClave, string sDefault = "", string sSeparator = ";", string sIgual = "=")
    {
      string result = sDefault;
      try
      {
        string texto = sText;
        string item;
        int posSeparador = 1;
        while (posSeparador > 0)
        {
          posSeparador = FuncionesComunes.InStr(texto, sSeparator);
          if (posSeparador > 0)
          {
            item = FuncionesComunes.Trim(FuncionesComunes.Mid(texto, 1, posSeparador - 1));
          }
          else
          {
            item = FuncionesComunes.Trim(FuncionesComunes.Mid(texto, 1));
          }
          if (FuncionesComunes.InStr(1, FuncionesComunes.Ucase(item), FuncionesComunes.Ucase(sClave)) > 0)
          {
            int posIgual = FuncionesComunes.InStr(1, item, sIgual);
            if (posIgual > 0)
            {
              result = FuncionesComunes.Trim(FuncionesComunes.Mid(item, posIgual + 1));
              break;
            }
            result = "";
            break;
          }
          // Moves past the separator. When posSeparador is 0 the loop condition ends it after this
          // pass.
          texto = FuncionesComunes.Mid(texto, posSeparador + 1);
        }
      }
      catch
      {
        result = "ERROR";
      }
      return result;
    }

    public static string ExtractValor(ref string sText)
    {
      string sSeparator = ";";
      return FuncionesComunes.ExtractValor(ref sText, sSeparator);
    }

    /// <summary>
    /// Pops the first item: it returns the text before the first sSeparator and leaves sText
    /// holding what follows. From "a;b;c" the first call returns "a" and leaves "b;c". When no
    /// separator remains, the whole text is returned and sText becomes "", so repeated calls walk
    /// the list until it is empty. A null sText gives "" and leaves "".
    /// </summary>
    public static string ExtractValor(ref string sText, string sSeparator)
    {
      string result;
      try
      {
        int num = FuncionesComunes.InStr(1, sText, sSeparator);
        if (num > 0)
        {
          result = FuncionesComunes.Mid(sText, 1, num - 1);
          sText = FuncionesComunes.Mid(sText, num + sSeparator.Length);
        }
        else
        {
          result = FuncionesComunes.Mid(sText, 1);
          sText = "";
        }
        return result;
      }
      catch (Exception)
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Empty table with columns ValorSec (text, primary key), Descripcion (text) and Valor
    /// (double). The key makes a second row with the same ValorSec throw ConstraintException and
    /// lets Rows.Find look rows up by it.
    /// </summary>
    public static DataTable TablaDeValores(string sName = "VALORES")
    {
      DataTable dataTable = new DataTable
      {
        TableName = sName
      };
      dataTable.Columns.Add("ValorSec", Type.GetType("System.String"));
      dataTable.Columns.Add("Descripcion", Type.GetType("System.String"));
      dataTable.Columns.Add("Valor", Type.GetType("System.Double"));
      DataColumn[] array = null;
      Array.Resize<DataColumn>(ref array, 1);
      array[0] = dataTable.Columns["ValorSec"];
      dataTable.PrimaryKey = array;
      return dataTable;
    }

    /// <summary>
    /// Empty table for article lines: ID, CANTIDAD and PRECIO are decimal, CODIGO and DESCRIPCION
    /// text. It has no key, so duplicate rows are allowed.
    /// </summary>
    public static DataTable TablaDeArticulos()
    {
      DataTable dataTable = new DataTable
      {
        TableName = "ARTICULOS"
      };
      dataTable.Columns.Add("ID", Type.GetType("System.Decimal"));
      dataTable.Columns.Add("CODIGO", Type.GetType("System.String"));
      dataTable.Columns.Add("DESCRIPCION", Type.GetType("System.String"));
      dataTable.Columns.Add("CANTIDAD", Type.GetType("System.Decimal"));
      dataTable.Columns.Add("PRECIO", Type.GetType("System.Decimal"));
      return dataTable;
    }

    /// <summary>
    /// Returns "Mes" plus the two-digit month for 1 to 12, so 3 gives "Mes03", and "" otherwise.
    /// NumeroMes reverses it.
    /// </summary>
    public static string NombreMes(int mes)
    {
      string result;
      if (mes >= 1 && mes <= 12)
      {
        result = "Mes" + mes.ToString("00");
      }
      else
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Normalizes the name with Proper and Trim before comparing, so "MES03" and " mes03" both
    /// become "Mes03" and give 3. Anything else gives 0, and a null name throws from Len.
    /// </summary>
    public static int NumeroMes(string NombreMes)
    {
      string text = FuncionesComunes.Proper(NombreMes).Trim();
      for (int i = 1; i <= 12; i++)
      {
        if (text == FuncionesComunes.NombreMes(i))
        {
          return i;
        }
      }
      return 0;
    }

    /// <summary>
    /// Returns "Dia" plus the number for 1 to 7, such as "Dia1", and "" otherwise.
    /// </summary>
    public static string NombreDias(int ndia)
    {
      string result;
      if (ndia >= 1 && ndia <= 7)
      {
        result = "Dia" + ndia.ToString();
      }
      else
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Splits on single spaces, upper-cases each word's first character and lower-cases the rest,
    /// then rejoins with single spaces. Runs of spaces are kept, so "hOLA  mundo" gives "Hola
    /// Mundo". Null or empty input is returned as is.
    /// </summary>
    public static string CapitalizeInitials(string input)
    {
      if (string.IsNullOrEmpty(input))
      {
        return input;
      }
      string[] array = input.Split(new char[]
      {
        ' '
      });
      for (int i = 0; i < array.Length; i++)
      {
        if (array[i].Length > 0)
        {
          array[i] = char.ToUpper(array[i][0]).ToString() + array[i].Substring(1).ToLower();
        }
      }
      return string.Join(" ", array);
    }

    /// <summary>
    /// Works character by character: the first character and any character after a space or
    /// underscore is upper-cased, and every other is lower-cased. "SALDO_inicial total" gives
    /// "Saldo_Inicial Total". Unlike CapitalizeInitials it treats "_" as a word break. Null throws
    /// from Len.
    /// </summary>
    public static string Proper(string s)
    {
      string result = "";
      string anterior = " ";
      int largo = FuncionesComunes.Len(s);
      for (int i = 1; i <= largo; i++)
      {
        string caracter = FuncionesComunes.Mid(s, i, 1);
        if (anterior == " " || anterior == "_")
        {
          caracter = FuncionesComunes.Ucase(caracter);
        }
        else
        {
          caracter = FuncionesComunes.Lcase(caracter);
        }
        result += caracter;
        anterior = caracter;
      }
      return result;
    }

    /// <summary>
    /// True only for a non-null table with at least one row.
    /// </summary>
    public static bool ValidarDataTable(DataTable dt)
    {
      if (dt == null)
      {
        return false;
      }
      return dt.Rows.Count > 0;
    }

    /// <summary>
    /// Inclusive at both ends, so ValEntre(5, 1, 5) is true. With the bounds reversed no value
    /// passes.
    /// </summary>
    public static bool ValEntre(double Valor, double ValInferior, double ValSuperior)
    {
      return Valor >= ValInferior && Valor <= ValSuperior;
    }

    /// <summary>
    /// Collects messages, not stack traces: the outer message, then each inner exception's message
    /// on its own line, outermost first. Null gives "".
    /// </summary>
    public static string ObtenerStackExcepcion(Exception excep)
    {
      string text = "";
      try
      {
        if (excep != null)
        {
          text = excep.Message;
          while (excep.InnerException != null)
          {
            excep = excep.InnerException;
            text = text + "\r\n" + excep.Message;
          }
        }
      }
      catch
      {
      }
      return text;
    }

    /// <summary>
    /// These overloads fill in empty credentials and passive mode; the six-argument overload does
    /// the work.
    /// </summary>
    public static void DownloadFTP2(string downloadUrl, string fileName, string sUser, string sPass, ref string sErr)
    {
      FuncionesComunes.DownloadFTP2(downloadUrl, fileName, sUser, sPass, ref sErr, true);
    }

    public static void DownloadFTP2(string downloadUrl, string fileName, string sUser, string sPass)
    {
      string sErr = "";
      FuncionesComunes.DownloadFTP2(downloadUrl, fileName, sUser, sPass, ref sErr, true);
    }

    public static void DownloadFTP2(string downloadUrl, string fileName, string sUser)
    {
      string sErr = "";
      FuncionesComunes.DownloadFTP2(downloadUrl, fileName, sUser, "", ref sErr, true);
    }

    public static void DownloadFTP2(string downloadUrl, string fileName)
    {
      string sErr = "";
      FuncionesComunes.DownloadFTP2(downloadUrl, fileName, "", "", ref sErr, true);
    }

    /// <summary>
    /// Downloads downloadUrl in binary mode, passive or active as Pasivo says, into fileName, which
    /// is created or overwritten. Credentials are set only when sUser is not empty. The loop copies
    /// 2 KB blocks until Read returns 0. Errors are rethrown, a failure mid-transfer leaves a
    /// partial file, and sErr is not written.
    /// </summary>
    public static void DownloadFTP2(string downloadUrl, string fileName, string sUser, string sPass, ref string sErr, bool Pasivo)
    {
      FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(downloadUrl);
      if (!string.IsNullOrEmpty(sUser))
      {
        ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
      }
      ftpWebRequest.KeepAlive = false;
      ftpWebRequest.UsePassive = Pasivo;
      ftpWebRequest.UseBinary = true;
      ftpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
      try
      {
        using (FtpWebResponse ftpWebResponse = (FtpWebResponse)ftpWebRequest.GetResponse())
        {
          using (Stream responseStream = ftpWebResponse.GetResponseStream())
          {
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
            {
              byte[] buffer = new byte[2048];
              int leidos = 0;
              do
              {
                leidos = responseStream.Read(buffer, 0, buffer.Length);
                fileStream.Write(buffer, 0, leidos);
              }
              while (leidos != 0);
              responseStream.Close();
              fileStream.Flush();
              fileStream.Close();
            }
            responseStream.Close();
          }
          ftpWebResponse.Close();
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// These overloads default to passive mode, no info file and no credentials, and discard the
    /// success flag; the overload with ref Fin_OK does the work.
    /// </summary>
    public static void UploadFTP2(string fileName, string uploadUrl, string sUser, string sPass, int nDebug, string infoPath, string infoText, bool UsarPasivo)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, sUser, sPass, nDebug, infoPath, infoText, UsarPasivo, ref finOk);
    }

    public static void UploadFTP2(string fileName, string uploadUrl, string sUser, string sPass, int nDebug, string infoPath, string infoText)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, sUser, sPass, nDebug, infoPath, infoText, true, ref finOk);
    }

    public static void UploadFTP2(string fileName, string uploadUrl, string sUser, string sPass, int nDebug, string infoPath)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, sUser, sPass, nDebug, infoPath, "", true, ref finOk);
    }

    public static void UploadFTP2(string fileName, string uploadUrl, string sUser, string sPass, int nDebug)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, sUser, sPass, nDebug, "", "", true, ref finOk);
    }

    public static void UploadFTP2(string fileName, string uploadUrl, string sUser, string sPass)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, sUser, sPass, 0, "", "", true, ref finOk);
    }

    public static void UploadFTP2(string fileName, string uploadUrl, string sUser)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, sUser, "", 0, "", "", true, ref finOk);
    }

    public static void UploadFTP2(string fileName, string uploadUrl)
    {
      bool finOk = false;
      FuncionesComunes.UploadFTP2(fileName, uploadUrl, "", "", 0, "", "", true, ref finOk);
    }

    /// <summary>
    /// Uploads fileName by copying it in 1025-byte blocks into the request stream. The server's
    /// reply is read only after that stream is closed, and only then is Fin_OK set true.
    /// Credentials are sent only when both user and password are given. URI, IO and web errors set
    /// Fin_OK false without rethrowing; other exceptions propagate. The finally block closes
    /// whatever was opened.
    /// </summary>
    public static void UploadFTP2(string fileName, string uploadUrl, string sUser, string sPass, int nDebug, string infoPath, string infoText, bool UsarPasivo, ref bool Fin_OK)
    {
      Stream requestStream = null;
      FileStream fileStream = null;
      FtpWebResponse ftpWebResponse = null;
      try
      {
        FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(uploadUrl);
        ftpWebRequest.Method = WebRequestMethods.Ftp.UploadFile;
        ftpWebRequest.KeepAlive = false;
        ftpWebRequest.UsePassive = UsarPasivo;
        if (!string.IsNullOrEmpty(sUser) && !string.IsNullOrEmpty(sPass))
        {
          ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
        }
        // A null Proxy sends the request straight to the server, bypassing any system proxy.
        ftpWebRequest.Proxy = null;
        requestStream = ftpWebRequest.GetRequestStream();
        // FileShare.ReadWrite lets the file be opened even while another process has it open for
        // writing.
        fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] buffer = new byte[1025];
        int leidos = 0;
        while (true)
        {
          leidos = fileStream.Read(buffer, 0, buffer.Length);
          if (leidos == 0)
          {
            break;
          }
          requestStream.Write(buffer, 0, leidos);
        }
        requestStream.Close();
        ftpWebResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
        Fin_OK = true;
        // With both infoPath and infoText, a file is written holding infoText, then the server's
        // status code and description.
        if (!string.IsNullOrEmpty(infoPath) && !string.IsNullOrEmpty(infoText))
        {
          File.WriteAllText(infoPath, infoText + "\r\n" + ftpWebResponse.StatusCode.ToString() + ": " + ftpWebResponse.StatusDescription);
        }
      }
      catch (UriFormatException)
      {
        Fin_OK = false;
      }
      catch (IOException)
      {
        Fin_OK = false;
      }
      catch (WebException)
      {
        Fin_OK = false;
      }
      finally
      {
        if (ftpWebResponse != null)
        {
          ftpWebResponse.Close();
        }
        if (fileStream != null)
        {
          fileStream.Close();
        }
        if (requestStream != null)
        {
          requestStream.Close();
        }
      }
    }

    /// <summary>
    /// Checks for a file by asking for its timestamp. Any reply counts as existing; any exception,
    /// whether a missing file, a bad login or a network failure, counts as not existing. The Uri is
    /// built outside the try, so a malformed URL throws.
    /// </summary>
    public static bool ExisteObjetoFTP2(string dir, string sUser = "", string sPass = "")
    {
      FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(new Uri(dir));
      if (!string.IsNullOrEmpty(sUser))
      {
        ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
      }
      ftpWebRequest.Method = WebRequestMethods.Ftp.GetDateTimestamp;
      ftpWebRequest.UsePassive = true;
      try
      {
        FtpWebResponse ftpWebResponse = (FtpWebResponse)ftpWebRequest.GetResponse();
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Sends a make-directory request. It returns "" on success or the exception message on
    /// failure; a malformed URL throws before the try.
    /// </summary>
    public static string CrearDirectorioFTP2(string dir, string sUser = "", string sPass = "")
    {
      FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(new Uri(dir));
      if (!string.IsNullOrEmpty(sUser))
      {
        ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
      }
      ftpWebRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
      try
      {
        ((FtpWebResponse)ftpWebRequest.GetResponse()).Close();
        return string.Empty;
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
    }

    /// <summary>
    /// Returns the raw listing text: names only when SinDetalles is set, otherwise the server's
    /// detailed format. Errors come back as text starting with "ERROR: " instead of being thrown.
    /// </summary>
    public static string ListarFtp2(string dir, string user = "", string pass = "", bool Pasivo = true, bool SinDetalles = false)
    {
      string result;
      try
      {
        FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(dir);
        if (!string.IsNullOrEmpty(user))
        {
          NetworkCredential credentials = new NetworkCredential(user, pass);
          ftpWebRequest.Credentials = credentials;
        }
        ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
        ftpWebRequest.UsePassive = Pasivo;
        if (SinDetalles)
        {
          ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectory;
        }
        else
        {
          ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
        }
        StreamReader streamReader = new StreamReader(ftpWebRequest.GetResponse().GetResponseStream());
        result = streamReader.ReadToEnd();
        streamReader.Close();
      }
      catch (Exception ex)
      {
        result = "ERROR: " + ex.Message;
      }
      return result;
    }

    /// <summary>
    /// Renames through GetStringResponse. The inner catch swallows server errors during the rename,
    /// so only failures while building the request reach ArchLog.
    /// </summary>
    public static void RenameFTP2(string ArchUrl, string newfileName, string sUser = "", string sPass = "")
    {
      try
      {
        FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(ArchUrl);
        if (!string.IsNullOrEmpty(sUser))
        {
          ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
        }
        ftpWebRequest.Method = WebRequestMethods.Ftp.Rename;
        ftpWebRequest.RenameTo = newfileName;
        try
        {
          FuncionesComunes.GetStringResponse(ftpWebRequest);
        }
        catch
        {
        }
      }
      catch (Exception ex)
      {
        FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, FuncionesComunes.Now().ToString() + " Error RenameFTP2 -> " + ex.Message + "\r\n", 512);
      }
    }

    /// <summary>
    /// Same pattern as RenameFTP2 with a delete request: server errors are ignored, and only setup
    /// errors are logged with the URL.
    /// </summary>
    public static void DeleteFTP2(string ArchUrl, string sUser = "", string sPass = "")
    {
      try
      {
        FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(ArchUrl);
        if (!string.IsNullOrEmpty(sUser))
        {
          ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
        }
        ftpWebRequest.Method = WebRequestMethods.Ftp.DeleteFile;
        try
        {
          FuncionesComunes.GetStringResponse(ftpWebRequest);
        }
        catch
        {
        }
      }
      catch (Exception ex)
      {
        FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, FuncionesComunes.Now().ToString() + " Error DeleteFTP2 " + ArchUrl + " -> " + ex.Message + "\r\n", 512);
      }
    }

    public static bool SonMailsValidos(string cadena)
    {
      string sError = "";
      return FuncionesComunes.SonMailsValidos(cadena, ref sError);
    }

    /// <summary>
    /// Accepts a list separated by commas or semicolons and checks each item by constructing a
    /// MailAddress. It stops at the first failure and puts that item in sError. A trailing
    /// separator or an empty string yields an empty item, which MailAddress rejects, so such lists
    /// fail. A null cadena throws.
    /// </summary>
    public static bool SonMailsValidos(string cadena, ref string sError)
    {
      cadena = cadena.Replace(",", ";").Trim();
      sError = "";
      foreach (string text in cadena.Split(new char[]
      {
        ';'
      }))
      {
        try
        {
          new MailAddress(text);
        }
        catch
        {
          sError = sError + "Mail invalido: " + text + "\r\n";
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Sends through the transport the MAIL parameter set selects. The defaults at the top are
    /// replaced when PH is given, Setear("MAIL") returns true and TEXTO2_, TEXTO1_ and MEMO1_ are
    /// all filled. Then TEXTO2_ is the host, NUMER1_ the port, TEXTO1_ the user, MEMO1_ the
    /// password, BOOLE1_ the SSL flag and DESCRI_ the display name. NUMER2_ picks SMTP (0), Gmail
    /// (1), Microsoft Graph (2) or the HTTP service (3). Without PH, without the set, or with
    /// another NUMER2_, nothing is sent and a fixed text is returned.
    /// </summary>
    public static string SendMail(IParametrosHelper PH, string sCuerpo = "No responda este correo automatico por favor.\r\nSabio Go ERP. Creadores de Sistemas.", string sPara = "soporte@correo.example", string sCC = "", string bCC = "", string sSubject = "", string sPathAttach = "", Stream FileAttach = null, string FileAttachName = "")
    {
      string remitente = "notificaciones@correo.example";
      string nombreRemitente = "Notificaciones";
      string host = "smtp.correo.example";
      int puerto = 587;
      string usuario = "notificaciones@correo.example";
      string clave = "<smtp-password>";
      bool usarSsl = true;
      if (PH != null && PH.Setear("MAIL") && !string.IsNullOrEmpty(PH.TEXTO2_) && !string.IsNullOrEmpty(PH.TEXTO1_) && !string.IsNullOrEmpty(PH.MEMO1_))
      {
        // The sender is MEMO2_ when it contains "@", else TEXTO1_ when that does, else DESCRI_.
        if (PH.MEMO2_.Contains("@"))
        {
          remitente = PH.MEMO2_;
        }
        else if (PH.TEXTO1_.Contains("@"))
        {
          remitente = PH.TEXTO1_;
        }
        else
        {
          remitente = PH.DESCRI_;
        }
        nombreRemitente = PH.DESCRI_;
        host = PH.TEXTO2_;
        puerto = FuncionesComunes.NNInt32(PH.NUMER1_);
        usuario = PH.TEXTO1_;
        clave = PH.MEMO1_;
        usarSsl = PH.BOOLE1_;
      }
      if (PH != null && PH.Setear("MAIL"))
      {
        decimal proveedor = PH.NUMER2_;
        if (proveedor == 0m)
        {
          using (MailMessage mailMessage = new MailMessage())
          {
            mailMessage.From = new MailAddress(remitente, nombreRemitente);
            // Semicolons become commas because MailAddressCollection.Add takes a comma-separated
            // list; sCC and bCC are added as given, so they must already use commas.
            mailMessage.To.Add(sPara.Replace(";", ","));
            if (!string.IsNullOrEmpty(sCC))
            {
              mailMessage.CC.Add(sCC);
            }
            if (!string.IsNullOrEmpty(bCC))
            {
              mailMessage.Bcc.Add(bCC);
            }
            mailMessage.Subject = sSubject;
            mailMessage.Body = sCuerpo;
            mailMessage.IsBodyHtml = false;
            // File.Exists is false for an empty path, so the default sPathAttach adds no
            // attachment.
            if (File.Exists(sPathAttach))
            {
              mailMessage.Attachments.Add(new System.Net.Mail.Attachment(sPathAttach));
            }
            if (FileAttach != null && !string.IsNullOrEmpty(FileAttachName))
            {
              mailMessage.Attachments.Add(new System.Net.Mail.Attachment(FileAttach, FileAttachName));
            }
            mailMessage.Priority = MailPriority.Normal;
            using (SmtpClient smtpClient = new SmtpClient())
            {
              smtpClient.Host = host;
              smtpClient.Port = puerto;
              // The callback is set process-wide on ServicePointManager and stays set after this
              // call. ValidarCertificado accepts a certificate only when there are no policy
              // errors.
              ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(FuncionesComunes.ValidarCertificado);
              smtpClient.Credentials = new NetworkCredential(usuario, clave);
              smtpClient.EnableSsl = usarSsl;
              // Timeout is in milliseconds, so 120000 is two minutes.
              smtpClient.Timeout = 120000;
              // Only Send is guarded. Errors while building the message, such as a malformed
              // address, propagate to the caller.
              try
              {
                smtpClient.Send(mailMessage);
                return "OK";
              }
              catch (Exception ex)
              {
                return "ERROR: " + ex.Message;
              }
            }
          }
        }
        if (proveedor == 1m)
        {
          // These branches get only the recipients, content and attachments, so the SMTP host and
          // credentials above do not apply. The Graph path also gets remitente as its from and
          // replyTo address.
          return FuncionesComunes.SendGmailAsync(PH, sPara, sCC, bCC, sSubject, sCuerpo, sPathAttach, FileAttach, FileAttachName);
        }
        if (proveedor == 2m)
        {
          return FuncionesComunes.SendOfficeEmailAsync(PH, sPara, sCC, bCC, sSubject, sCuerpo, sPathAttach, FileAttach, FileAttachName, remitente);
        }
        if (proveedor == 3m)
        {
          return FuncionesComunes.SendFenriTec(PH, sPara, sCC, bCC, sSubject, sCuerpo, sPathAttach, FileAttach, FileAttachName, false);
        }
      }
      return "Sin configuracion de correo";
    }

    /// <summary>
    /// Packs up to two attachments, one from a file path and one from a stream, as objects holding
    /// nombre, Base64 contenido and a generic octet-stream tipo, then hands them to EnviarFenriTec.
    /// The stream is copied from its current position and is not rewound or closed here. Any
    /// exception, such as an unreadable file, becomes "ERROR: " plus its message.
    /// </summary>
    public static string SendFenriTec(IParametrosHelper PH, string sPara, string cc, string bcc, string subject, string sCuerpo, string sPathAttach = "", Stream fileAttach = null, string fileAttachName = "", bool esHtml = false)
    {
      try
      {
        List<object> adjuntos = new List<object>();
        if (!string.IsNullOrEmpty(sPathAttach) && File.Exists(sPathAttach))
        {
          adjuntos.Add(new
          {
            nombre = Path.GetFileName(sPathAttach),
            contenido = Convert.ToBase64String(File.ReadAllBytes(sPathAttach)),
            tipo = "application/octet-stream"
          });
        }
        if (fileAttach != null && !string.IsNullOrEmpty(fileAttachName))
        {
          using (MemoryStream memoryStream = new MemoryStream())
          {
            fileAttach.CopyTo(memoryStream);
            adjuntos.Add(new
            {
              nombre = fileAttachName,
              contenido = Convert.ToBase64String(memoryStream.ToArray()),
              tipo = "application/octet-stream"
            });
          }
        }
        return FuncionesComunes.EnviarFenriTec(PH, sPara, cc, bcc, subject, sCuerpo, adjuntos, esHtml);
      }
      catch (Exception ex)
      {
        return "ERROR: " + ex.Message;
      }
    }

    /// <summary>
    /// Same packing from name/bytes pairs. A null sequence counts as empty, and pairs with an empty
    /// name or null bytes are dropped.
    /// </summary>
    public static string SendFenriTec(IParametrosHelper PH, string sPara, string cc, string bcc, string subject, string sCuerpo, IEnumerable<KeyValuePair<string, byte[]>> archivos, bool esHtml = false)
    {
      try
      {
        List<object> adjuntos = (archivos ?? Enumerable.Empty<KeyValuePair<string, byte[]>>())
          .Where(archivo => !string.IsNullOrEmpty(archivo.Key) && archivo.Value != null)
          .Select(archivo => (object)new
          {
            nombre = archivo.Key,
            contenido = Convert.ToBase64String(archivo.Value),
            tipo = "application/octet-stream"
          })
          .ToList();
        return FuncionesComunes.EnviarFenriTec(PH, sPara, cc, bcc, subject, sCuerpo, adjuntos, esHtml);
      }
      catch (Exception ex)
      {
        return "ERROR: " + ex.Message;
      }
    }

    /// <summary>
    /// Builds the message and posts it with FuncionesHTTP.HttpPost and the API key header. The
    /// reply-to address is MEMO2_ of the MAIL set and must contain "@", or nothing is sent. The
    /// display name is the trimmed DESCRI_, or a fixed default when that is blank. A null reply
    /// gives its own error text.
    /// </summary>
    private static string EnviarFenriTec(IParametrosHelper PH, string sPara, string cc, string bcc, string subject, string sCuerpo, List<object> adjuntos, bool esHtml)
    {
      string remitente = "";
      string nombreRemitente = "MELVAZA";
      if (PH != null && PH.Setear("MAIL"))
      {
        remitente = PH.MEMO2_ ?? "";
        if (!string.IsNullOrWhiteSpace(PH.DESCRI_))
        {
          nombreRemitente = PH.DESCRI_.Trim();
        }
      }
      if (string.IsNullOrWhiteSpace(remitente) || !remitente.Contains("@"))
      {
        return "ERROR: falta la direccion del remitente";
      }
      // cc, esHtml and adjuntos take their property names from the variables; the other properties
      // are named explicitly.
      var mensaje = new
      {
        para = sPara,
        cc,
        cco = bcc,
        asunto = subject,
        cuerpo = sCuerpo,
        esHtml,
        nombre = nombreRemitente,
        responderA = remitente,
        nombreResponderA = nombreRemitente,
        adjuntos
      };
      Dictionary<string, string> headers = new Dictionary<string, string>
      {
        { "X-Api-Key", FenriTecApiKey }
      };
      JToken respuesta = FuncionesHTTP.HttpPost(FenriTecUrl, mensaje, null, headers);
      if (respuesta == null)
      {
        return "ERROR: sin respuesta del servicio de correo";
      }
      // A missing success field gives null, and the ok field is tried instead. Anything but true
      // reports the reply's error or message field, or the whole reply when both are missing.
      bool? exito = respuesta.Value<bool?>("success");
      exito = exito.HasValue ? exito : respuesta.Value<bool?>("ok");
      if (exito == true)
      {
        return "OK";
      }
      string detalle = respuesta.Value<string>("error") ?? respuesta.Value<string>("message") ?? respuesta.ToString();
      return "ERROR: " + detalle;
    }

    /// <summary>
    /// Runs synchronously. It gets a refreshed credential and builds a MimeKit message with
    /// recipients split on commas and semicolons and the body always sent as HTML. It then encodes
    /// the message and sends it through the Gmail API for the authorized account ("me"). No From
    /// header is set here. An invalid_grant error is reported as needing new authorization; other
    /// errors come back as "ERROR Gmail: " plus the message.
    /// </summary>
    public static string SendGmailAsync(IParametrosHelper PH, string sPara, string cc, string bcc, string subject, string sCuerpo, string sPathAttach = "", Stream fileAttach = null, string fileAttachName = "")
    {
      try
      {
        UserCredential credential = FuncionesComunes.GetGmailAccessTokenAsync(PH);
        GmailService gmailService = new GmailService(new BaseClientService.Initializer
        {
          HttpClientInitializer = credential,
          ApplicationName = "MelvaZa ERP"
        });
        MimeMessage mimeMessage = new MimeMessage();
        char[] separadores = new char[] { ',', ';' };
        foreach (string direccion in sPara.Split(separadores, StringSplitOptions.RemoveEmptyEntries))
        {
          mimeMessage.To.Add(new MailboxAddress("", direccion.Trim()));
        }
        foreach (string direccion in cc.Split(separadores, StringSplitOptions.RemoveEmptyEntries))
        {
          mimeMessage.Cc.Add(new MailboxAddress("", direccion.Trim()));
        }
        foreach (string direccion in bcc.Split(separadores, StringSplitOptions.RemoveEmptyEntries))
        {
          mimeMessage.Bcc.Add(new MailboxAddress("", direccion.Trim()));
        }
        mimeMessage.Subject = subject;
        BodyBuilder bodyBuilder = new BodyBuilder
        {
          HtmlBody = sCuerpo
        };
        if (!string.IsNullOrEmpty(sPathAttach) && File.Exists(sPathAttach))
        {
          bodyBuilder.Attachments.Add(sPathAttach);
        }
        if (fileAttach != null && !string.IsNullOrEmpty(fileAttachName))
        {
          bodyBuilder.Attachments.Add(fileAttachName, fileAttach);
        }
        mimeMessage.Body = bodyBuilder.ToMessageBody();
        // Gmail's raw field takes base64url, so '+' and '/' become '-' and '_' and the '=' padding
        // is removed.
        string raw = Convert.ToBase64String(Encoding.UTF8.GetBytes(mimeMessage.ToString())).Replace('+', '-').Replace('/', '_').Replace("=", "");
        Google.Apis.Gmail.v1.Data.Message message = new Google.Apis.Gmail.v1.Data.Message
        {
          Raw = raw
        };
        gmailService.Users.Messages.Send(message, "me").Execute();
        return "OK";
      }
      catch (Exception ex)
      {
        if (ex.Message.ToLower().Contains("invalid_grant"))
        {
          return "ERROR: debe autorizar nuevamente la cuenta de Gmail";
        }
        return "ERROR Gmail: " + ex.Message;
      }
    }

    /// <summary>
    /// Runs synchronously. It gets an access token, builds a Microsoft Graph sendMail body with an
    /// HTML body and recipient arrays, and posts it with a bearer token to /me/sendMail. When
    /// replyTo is given, its first address becomes from and all of its addresses become replyTo.
    /// Attachments are fileAttachment objects with Base64 content. A non-success status returns
    /// "ERROR: " plus the response body.
    /// </summary>
    public static string SendOfficeEmailAsync(IParametrosHelper PH, string sPara, string cc, string bcc, string subject, string sCuerpo, string sPathAttach = "", Stream fileAttach = null, string fileAttachName = "", string replyTo = "")
    {
      try
      {
        string token = FuncionesComunes.GetOfficeAccessTokenAsync(PH);
        char[] separadores = new char[] { ',', ';' };
        string[] para = sPara.Split(separadores, StringSplitOptions.RemoveEmptyEntries);
        string[] copia = cc.Split(separadores, StringSplitOptions.RemoveEmptyEntries);
        string[] copiaOculta = bcc.Split(separadores, StringSplitOptions.RemoveEmptyEntries);
        string[] responderA = replyTo.Split(separadores, StringSplitOptions.RemoveEmptyEntries);

        // Wraps one address in Graph's recipient shape, {"emailAddress": {"address": ...}},
        // trimming spaces.
        JObject Direccion(string email)
        {
          return new JObject
          {
            { "emailAddress", new JObject { { "address", email.Trim() } } }
          };
        }

        JObject mensaje = new JObject
        {
          {
            "message", new JObject
            {
              { "subject", subject },
              { "body", new JObject { { "contentType", "HTML" }, { "content", sCuerpo } } },
              { "toRecipients", new JArray(para.Select(Direccion)) },
              { "ccRecipients", new JArray(copia.Select(Direccion)) },
              { "bccRecipients", new JArray(copiaOculta.Select(Direccion)) }
            }
          }
        };
        if (!string.IsNullOrEmpty(replyTo) && responderA.Length != 0)
        {
          string remitente = responderA[0].Trim();
          ((JObject)mensaje["message"]).Add("from", Direccion(remitente));
          ((JObject)mensaje["message"]).Add("replyTo", new JArray(responderA.Select(Direccion)));
        }
        JArray adjuntos = new JArray();
        if (!string.IsNullOrEmpty(sPathAttach) && File.Exists(sPathAttach))
        {
          string contenido = Convert.ToBase64String(File.ReadAllBytes(sPathAttach));
          string nombre = Path.GetFileName(sPathAttach);
          adjuntos.Add(new JObject
          {
            { "@odata.type", "#microsoft.graph.fileAttachment" },
            { "name", nombre },
            { "contentBytes", contenido },
            { "contentType", "application/octet-stream" }
          });
        }
        if (fileAttach != null && !string.IsNullOrEmpty(fileAttachName))
        {
          using (MemoryStream memoryStream = new MemoryStream())
          {
            fileAttach.CopyTo(memoryStream);
            string contenido = Convert.ToBase64String(memoryStream.ToArray());
            adjuntos.Add(new JObject
            {
              { "@odata.type", "#microsoft.graph.fileAttachment" },
              { "name", fileAttachName },
              { "contentBytes", contenido },
              { "contentType", "application/octet-stream" }
            });
          }
        }
        // The attachments key is added only when there is at least one attachment.
        if (adjuntos.Count > 0)
        {
          ((JObject)mensaje["message"]).Add("attachments", adjuntos);
        }
        using (HttpClient httpClient = new HttpClient())
        {
          httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
          StringContent content = new StringContent(mensaje.ToString(), Encoding.UTF8, "application/json");
          string url = "https://graph.microsoft.com/v1.0/me/sendMail";
          // The request is awaited with GetAwaiter().GetResult(), which blocks the calling thread
          // for the whole request.
          HttpResponseMessage response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
          if (!response.IsSuccessStatusCode)
          {
            string detalle = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return "ERROR: " + detalle;
          }
          return "OK";
        }
      }
      catch (Exception ex)
      {
        return "ERROR: " + ex.Message;
      }
    }

    /// <summary>
    /// Needs the GMAIL parameter set, whose MEMO1_ holds a TokenResponse as JSON. It deletes the
    /// named token file in LOCAL_PATH and builds an authorization-code flow limited to the send
    /// scope. It then wraps the stored token in a UserCredential for the fixed user key "user",
    /// refreshing it first when stale. Every failure is rethrown as a plain Exception that carries
    /// only a message, starting with "Error Gmail: " or naming the timeout.
    /// </summary>
    public static UserCredential GetGmailAccessTokenAsync(IParametrosHelper PH)
    {
      try
      {
        if (PH.Setear("GMAIL"))
        {
          string archivoToken = Path.Combine(FuncionesComunes.LOCAL_PATH, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
          if (File.Exists(archivoToken))
          {
            File.Delete(archivoToken);
          }
          TokenResponse token = JsonConvert.DeserializeObject<TokenResponse>(PH.MEMO1_);
          GoogleAuthorizationCodeFlow.Initializer initializer = new GoogleAuthorizationCodeFlow.Initializer
          {
            ClientSecrets = new ClientSecrets
            {
              ClientId = "<gmail-client-id>",
              ClientSecret = "<gmail-client-secret>"
            },
            Scopes = new string[] { GmailService.Scope.GmailSend },
            DataStore = new FileDataStore(FuncionesComunes.LOCAL_PATH, true)
          };
          UserCredential credential = new UserCredential(new GoogleAuthorizationCodeFlow(initializer), "user", token);
          // IsStale means the access token has expired or is about to; the refresh uses the
          // refresh token from MEMO1_ and blocks until it finishes.
          if (credential.Token.IsStale)
          {
            credential.RefreshTokenAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
          }
          return credential;
        }
        throw new Exception("Cuenta de Gmail no configurada");
      }
      catch (TaskCanceledException)
      {
        throw new Exception("Tiempo de espera agotado al autorizar Gmail");
      }
      catch (Exception ex)
      {
        throw new Exception("Error Gmail: " + ex.Message);
      }
    }

    /// <summary>
    /// Needs the OFFICE365 parameter set, whose MEMO1_ holds a Base64 MSAL token cache. The cache
    /// is loaded into a public client application before each access, the first cached account is
    /// taken, and a Mail.Send token is acquired silently. No interactive sign-in happens here: an
    /// empty cache, a missing set or a token that needs the user all produce the "authorize again"
    /// message. The outer catch rethrows every error as a plain Exception with the same message.
    /// </summary>
    public static string GetOfficeAccessTokenAsync(IParametrosHelper PH)
    {
      try
      {
        if (PH.Setear("OFFICE365"))
        {
          string accessInfo = PH.MEMO1_;
          string clientId = "<office-client-id>";
          string[] scopes = new string[] { "https://graph.microsoft.com/Mail.Send" };
          string authority = "https://login.microsoftonline.com/common";
          IPublicClientApplication app = PublicClientApplicationBuilder.Create(clientId).WithRedirectUri("http://localhost").WithAuthority(authority, true).Build();
          if (!string.IsNullOrEmpty(accessInfo))
          {
            app.UserTokenCache.SetBeforeAccessAsync(args =>
            {
              byte[] datos = Convert.FromBase64String(accessInfo);
              if (datos != null)
              {
                // false merges the stored cache into the current one instead of clearing it first.
                args.TokenCache.DeserializeMsalV3(datos, false);
              }
              return Task.CompletedTask;
            });
          }
          IEnumerable<IAccount> accounts = app.GetAccountsAsync().GetAwaiter().GetResult();
          if (accounts.Any())
          {
            try
            {
              return app.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync().GetAwaiter().GetResult().AccessToken;
            }
            catch (MsalUiRequiredException)
            {
              throw new Exception("Debe autorizar nuevamente la cuenta de Office 365");
            }
            catch (MsalException ex)
            {
              throw new Exception("Error Office 365: " + ex.Message);
            }
          }
          throw new Exception("Debe autorizar nuevamente la cuenta de Office 365");
        }
        throw new Exception("Debe autorizar nuevamente la cuenta de Office 365");
      }
      catch (Exception ex)
      {
        throw new Exception(ex.Message);
      }
    }

    /// <summary>
    /// Sends over SMTP with addresses and server from the caller. Authentication and SSL are both
    /// switched on only when sUser is given; without it the connection uses neither. A send failure
    /// is logged to ArchLog with the subject and not rethrown. A null sTo throws.
    /// </summary>
    public static void SendMail(MailAddress sFrom, MailAddressCollection sTo, string sSubject, string sBody, string sHost, int nPort, string sUser = "", string sPass = "", MailAddressCollection sMailCC = null, MailAddressCollection sMailCCO = null, string sAtach = "")
    {
      MailMessage mailMessage = new MailMessage
      {
        From = sFrom
      };
      foreach (MailAddress item in sTo)
      {
        mailMessage.To.Add(item);
      }
      if (sMailCC != null)
      {
        foreach (MailAddress item in sMailCC)
        {
          mailMessage.CC.Add(item);
        }
      }
      if (sMailCCO != null)
      {
        foreach (MailAddress item in sMailCCO)
        {
          mailMessage.Bcc.Add(item);
        }
      }
      mailMessage.Subject = sSubject;
      mailMessage.Body = sBody;
      mailMessage.IsBodyHtml = false;
      if (!string.IsNullOrEmpty(sAtach))
      {
        mailMessage.Attachments.Add(new System.Net.Mail.Attachment(sAtach));
      }
      mailMessage.Priority = MailPriority.Normal;
      SmtpClient smtpClient = new SmtpClient
      {
        Host = sHost,
        Port = nPort
      };
      if (!string.IsNullOrEmpty(sUser))
      {
        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(FuncionesComunes.ValidarCertificado);
        smtpClient.Credentials = new NetworkCredential(sUser, sPass);
        smtpClient.EnableSsl = true;
      }
      try
      {
        smtpClient.Send(mailMessage);
      }
      catch (Exception ex)
      {
        FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, FuncionesComunes.Now().ToString() + " Error al enviar mail " + sSubject + " -> " + ex.Message + "\r\n", 512);
      }
      try
      {
        mailMessage.Dispose();
        smtpClient = null;
      }
      catch
      {
      }
    }

    /// <summary>
    /// Accepts a server certificate only when the handshake reported no policy errors, so an
    /// expired, self-signed or name-mismatched certificate fails the connection.
    /// </summary>
    private static bool ValidarCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Sends the prepared request and reads the whole response body as text, disposing the
    /// response, stream and reader. Failures throw to the caller, which is RenameFTP2 or DeleteFTP2
    /// here.
    /// </summary>
    private static string GetStringResponse(FtpWebRequest ftp)
    {
      string result = "";
      using (FtpWebResponse ftpWebResponse = (FtpWebResponse)ftp.GetResponse())
      {
        using (Stream responseStream = ftpWebResponse.GetResponseStream())
        {
          using (StreamReader streamReader = new StreamReader(responseStream))
          {
            result = streamReader.ReadToEnd();
            streamReader.Close();
          }
          responseStream.Close();
        }
        ftpWebResponse.Close();
      }
      return result;
    }

    /// <summary>
    /// Returns the server's status line for the size request, a reply code followed by text, not a
    /// parsed number, so callers must extract the size themselves. Errors give "".
    /// </summary>
    public static string GetFTPFileSize(string ArchUrl, string sUser = "", string sPass = "")
    {
      string result;
      try
      {
        FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(ArchUrl);
        if (!string.IsNullOrEmpty(sUser))
        {
          ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
        }
        ftpWebRequest.Method = WebRequestMethods.Ftp.GetFileSize;
        try
        {
          result = ((FtpWebResponse)ftpWebRequest.GetResponse()).StatusDescription;
        }
        catch
        {
          result = "";
        }
      }
      catch
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Same for the timestamp request: the status line holds the server's timestamp text, unparsed.
    /// Errors give "".
    /// </summary>
    public static string GetFTPDateTime(string ArchUrl, string sUser = "", string sPass = "")
    {
      string result;
      try
      {
        FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(ArchUrl);
        if (!string.IsNullOrEmpty(sUser))
        {
          ftpWebRequest.Credentials = new NetworkCredential(sUser, sPass);
        }
        ftpWebRequest.Method = WebRequestMethods.Ftp.GetDateTimestamp;
        try
        {
          result = ((FtpWebResponse)ftpWebRequest.GetResponse()).StatusDescription;
        }
        catch
        {
          result = "";
        }
      }
      catch
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Builds a SQL literal chosen by the target type's full name: strings through SQLTexto, dates
    /// through SQLFecha, doubles through SQLNumero, booleans as 1 or 0. Every other type is written
    /// as a number through NNDecimal, so an Int32 5 gives "5" and a non-numeric value gives "0".
    /// </summary>
    public static string SQLValor(object valor, Type tipo)
    {
      string result;
      string nombreTipo = tipo.ToString();
      if (nombreTipo == "System.String")
      {
        result = FuncionesComunes.SQLTexto(FuncionesComunes.NNString(valor));
      }
      else if (nombreTipo == "System.DateTime")
      {
        result = FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(valor));
      }
      else if (nombreTipo == "System.Double")
      {
        result = FuncionesComunes.SQLNumero(FuncionesComunes.NNDouble(valor));
      }
      else if (nombreTipo == "System.Boolean")
      {
        result = FuncionesComunes.NNBoolean(valor) ? "1" : "0";
      }
      else
      {
        result = FuncionesComunes.SQLNumero(Convert.ToDouble(FuncionesComunes.NNDecimal(valor)));
      }
      return result;
    }

    /// <summary>
    /// Doubles each single quote and wraps the trimmed text in quotes, so it's becomes 'it''s'.
    /// Text that is empty or only spaces becomes NULL rather than ''.
    /// </summary>
    public static string SQLTexto(string Texto)
    {
      string result;
      if (!string.IsNullOrEmpty(FuncionesComunes.Trim(Texto)))
      {
        Texto = FuncionesComunes.Replace(Texto, "'", "''");
        Texto = FuncionesComunes.Trim(Texto);
        result = "'" + Texto + "'";
      }
      else
      {
        result = "NULL";
      }
      return result;
    }

    /// <summary>
    /// Formats with the current culture and swaps every comma for a dot, so 1234.5 written "1234,5"
    /// in a comma-decimal culture becomes 1234.5. The default format has no thousands separators.
    /// Very large values come out in exponent form, such as 1E+20.
    /// </summary>
    public static string SQLNumero(double numero)
    {
      return FuncionesComunes.Replace(numero.ToString(), ",", ".");
    }

    /// <summary>
    /// DateTime.MinValue, which the NN converters return for missing dates, becomes NULL. Any other
    /// value gives a quoted yyyy-MM-dd text without the time.
    /// </summary>
    public static string SQLFecha(DateTime Fecha)
    {
      string result;
      if (Fecha != DateTime.MinValue)
      {
        result = "'" + Fecha.ToString("yyyy-MM-dd").Trim() + "'";
      }
      else
      {
        result = "NULL";
      }
      return result;
    }

    /// <summary>
    /// Same NULL rule, giving a quoted 24-hour HH:mm:ss text without the date.
    /// </summary>
    public static string SQLHora(DateTime Hora)
    {
      string result;
      if (Hora != DateTime.MinValue)
      {
        result = "'" + Hora.ToString("HH:mm:ss").Trim() + "'";
      }
      else
      {
        result = "NULL";
      }
      return result;
    }

    /// <summary>
    /// Deletes any existing file, then writes the DataSet as XML with its schema, so ObtenerDataSet
    /// reads back the same tables, columns and types. Exceptions are rethrown.
    /// </summary>
    public static void GrabarDataSet(string pszRuta, DataSet poDs)
    {
      try
      {
        FileInfo fileInfo = new FileInfo(pszRuta);
        if (fileInfo.Exists)
        {
          fileInfo.Delete();
        }
        poDs.WriteXml(pszRuta, XmlWriteMode.WriteSchema);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Reads a file written by GrabarDataSet using its inline schema; a missing or malformed file
    /// throws to the caller.
    /// </summary>
    public static DataSet ObtenerDataSet(string pszRuta)
    {
      try
      {
        DataSet dataSet = new DataSet();
        dataSet.ReadXml(pszRuta, XmlReadMode.ReadSchema);
        return dataSet;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Encodes to UTF-8 and decodes again, which returns valid text unchanged; a lone surrogate
    /// comes back as a replacement character. Null throws inside the try and gives "".
    /// </summary>
    public static string GetStringUTF8(string Text)
    {
      string result;
      try
      {
        byte[] bytes = Encoding.UTF8.GetBytes(Text);
        result = Encoding.UTF8.GetString(bytes);
      }
      catch
      {
        result = "";
      }
      return result;
    }

    /// <summary>
    /// Decomposes to form D, drops combining marks and recomposes, so "canción" gives "cancion" and
    /// "ñ" gives "n". Letters without a decomposition, such as "ø", are kept. Null throws.
    /// </summary>
    public static string EliminarAcentos(string stIn)
    {
      string text = stIn.Normalize(NormalizationForm.FormD);
      StringBuilder stringBuilder = new StringBuilder();
      for (int i = 0; i < text.Length; i++)
      {
        if (CharUnicodeInfo.GetUnicodeCategory(text[i]) != UnicodeCategory.NonSpacingMark)
        {
          stringBuilder.Append(text[i]);
        }
      }
      return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Records the exception in LastErrors under sinfo, then sends it to MyLogger.logger at error
    /// level. Dictionary.Add throws for a repeated or null sinfo; the logger call is then skipped,
    /// and only the message is appended to ArchLog.
    /// </summary>
    public static void WriteLog(Exception ex, string sinfo)
    {
      try
      {
        FuncionesComunes.LastErrors.Add(sinfo, ex);
        MyLogger.logger.Error(ex, sinfo);
      }
      catch (Exception)
      {
        FuncionesComunes.AppendStrFile(FuncionesComunes.ArchLog, "WriteLog: " + ex.Message, 512);
      }
    }

    /// <summary>
    /// Computed once at type initialization from LOCAL_PATH, so first use of the class can create
    /// the local folder.
    /// </summary>
    private static readonly string ArchLog = FuncionesComunes.LOCAL_PATH + "SabioLog.txt";

    /// <summary>
    /// Holds every line AppendStrFile was asked to write, failed ones included; nothing in this
    /// class clears it.
    /// </summary>
    public static string sAppendStr = "";

    /// <summary>
    /// Process-wide session values; nothing in this class sets them.
    /// </summary>
    public static string Version;

    public static string SysInfo;

    public static string HardwareID;

    public static string NombreDeProducto;

    public static bool SoyModoLite;

    public static bool esProduccion;

    public static string BaseDeDatosActiva;

    public static string EmpresaActiva;

    public static string UsuarioActivo;

    /// <summary>
    /// WriteServiceLog also sends lines to MyLogger.logger only when this equals "MyLogger".
    /// </summary>
    public static string StreamActivo;

    /// <summary>Side of an entry line (DETASIENTOS TIPO_): debit "D", credit "H", as Entorno.DebeHaber.</summary>
    public const string DebitoCeditoParaSetDeb = "D";
    public const string DebitoCeditoParaSetHab = "H";

    /// <summary>Starting text of the message a table's Agregar(..., ref msg) fills in: empty.</summary>
    public static string MensajeAuxiliar() => string.Empty;

    /// <summary>Actions written to the transaction log (Entorno.GraboTran's sAccion); no file gives their text, so the name stands for it.</summary>
    public static class ETransacciones
    {
      public const string ALTAS_V1 = nameof(ALTAS_V1);
    }

    /// <summary>Voucher codes of the cancellation forms (CANCELATORIOS COMPRO_, written by name).</summary>
    public enum ETipoComprobante
    {
      FORMACANCOBRO,
      FORMACANCPAGO
    }

    /// <summary>
    /// Chooses CallByName's action; Let and Set behave the same there.
    /// </summary>
    public enum CallType
    {
      Get = 0,
      Let = 1,
      Method = 2,
      Set = 3
    }

    public enum CodigoRespuestaHostPosNet
    {
      AprobadaAuthNo = 0,
      PedirAutorizacion = 1,
      PedirAutorizacion2 = 2,
      ComercioInvalido = 3,
      CapturarTarjeta = 4,
      Denegada = 5,
      RetengaYLlame = 6,
      AprobadaPedirIdent = 8,
      Aprobada = 11,
      TransacInvalida = 12,
      MontoInvalido = 13,
      TarjetaInvalida = 14,
      ReinicieOperacion = 19,
      NoExisteOriginal = 25,
      ErrorEnFormato = 30,
      ExcedeIngresosDePin = 38,
      RetenerTarjeta = 43,
      NoOperaEnCuotas = 45,
      TarjetaNoVigente = 46,
      PinRequerido = 47,
      ExcedeMaxCuotas = 48,
      ErrorFechaVencimiento = 49,
      EntregaSuperaLimite = 50,
      FondosInsuficientes = 51,
      CuentaInexistente = 53,
      TarjetaVencida = 54,
      PinIncorrecto = 55,
      TarjetaNoHabilitada = 56,
      TransacNoPermitida = 57,
      ServicioInvalido = 58,
      ExcedeLimite = 61,
      ExcedeLimiteTarjeta = 65,
      LLamarEmisor_Error_DescProd = 76,
      ErrorPlanCuotas_ErrorReconciliacion = 77,
      Aprobada_LoteNoEncontrada = 85,
      AprobCliente_Llame = 88,
      TerminalInvalida = 89,
      EmisorFueraLinea = 91,
      NroSecDuplicado = 94,
      ReTransmitiendo = 95,
      ErrorEnSistema_MensajeInvalido = 96,
      CompNoDisponible = -1
    }

    /// <summary>
    /// Implicit values continue from the last explicit one: OperacionExitosa is 0,
    /// QuedanRegistrosPorEnviar 1, CodigoPlanInexistente 103, TarjetaDeslizadaNoCoincide 202 up to
    /// NoHayTransaccionesEnLote 206, PosNoPudoImprimirTicket 302, LargoParametrosInvalido 902 and
    /// FormatoAlgunParametroIncorrecto 903.
    /// </summary>
    public enum CodigosRespuestaPosNet
    {
      Ninguno = -1,
      OperacionExitosa,
      QuedanRegistrosPorEnviar,
      NumeroTicketInexistente = 102,
      CodigoPlanInexistente,
      IndiceRegistroInexistente,
      TransaccionCanceladaPorUsuario = 201,
      TarjetaDeslizadaNoCoincide,
      TarjetaDeslizadaNoValida,
      TarjetaDeslizadaVencida,
      TransaccionOriginalInexistente,
      NoHayTransaccionesEnLote,
      PosSinConexionConHost = 301,
      PosNoPudoImprimirTicket,
      NombreComandoInexistente = 901,
      LargoParametrosInvalido,
      FormatoAlgunParametroIncorrecto,
      ErrorGeneralEnOperacion = 909
    }

    /// <summary>
    /// Values count from 0 with Ninguno, so Venta is 2 and ObtencionTablaPlanes is 12.
    /// </summary>
    public enum ComandosPosNet
    {
      Ninguno,
      Test,
      Venta,
      AnulacionVenta,
      Devolucion,
      AnulacionDevolucion,
      Cierre,
      UltimaTransaccion,
      UltimoCierre,
      ReimpresionUltimaTransaccion,
      ReimpresionUltimoCierre,
      ObtencionTablaTarjetas,
      ObtencionTablaPlanes
    }

    public enum EAccion
    {
      Agregar = 1,
      Modificar
    }

    public enum EAplica : short
    {
      apNormal = 1,
      apNoAplicar,
      apTodos,
      apEntMercaderia
    }

    public enum EDetall : short
    {
      deConDetalle = 1,
      deOpcional,
      deSinDetalle,
      deCargaComp
    }

    /// <summary>
    /// Errors are negative (ErrorDeSubida -3, ErrorGeneral -2, ErrorDeDescarga -1) and finished
    /// states positive (FinalizadoOk 1, FinalizadoConError 2), so the sign separates them.
    /// </summary>
    public enum EEstadosArchivoTransac
    {
      ErrorDeSubida = -3,
      ErrorGeneral,
      ErrorDeDescarga,
      FinalizadoOk = 1,
      FinalizadoConError
    }

    /// <summary>
    /// Several names share a value. Aceptado and Caja_Ingresado equal ecEn_Cartera (1),
    /// Caja_Depositado is 2 and Cuentas_Corrientes 3, and Efectivo is 5 like ecPropio_Emitido.
    /// ToString on a shared value returns one of its names.
    /// </summary>
    public enum EEstadosCheques : short
    {
      ecEn_Cartera = 1,
      ecDepositado,
      ecEntregado,
      ecCanjeado,
      ecPropio_Emitido,
      ecRechazado,
      ecAnulado,
      ecCancelado,
      // Names BETesoreria uses: Ninguno is "any state" (no filter on NUMEST); an accepted cheque is one in the portfolio.
      Ninguno = 0,
      Aceptado = ecEn_Cartera,
      // Names BETesoreria uses for a cheque's movements in a cash box (read from the names: a cheque taken
      // into the box is in the portfolio, one deposited is deposited, one passed on a current account is delivered).
      Caja_Ingresado = ecEn_Cartera,
      Caja_Depositado = ecDepositado,
      Cuentas_Corrientes = ecEntregado,
      // TIPMOV 5: cash ("5 - Efectivo").
      Efectivo = 5,
      // Names BEComproCon uses for cheque states (no file gives their numbers; the code compares them by name).
      Aplicado = 20,
      /// <summary>
      /// The names after Aplicado count on from 20: EnTransito is 21, up to ENTER_STOCK at 25.
      /// </summary>
      EnTransito,
      ANULADOECHEQ,
      Endosado,
      PEND_ENTREGAR,
      ENTER_STOCK
    }

    /// <summary>Kinds of listing; ASIENTOS.TIPO_ of an ordinary entry is asiento. No file gives its number.</summary>
    public enum EListados : short
    {
      asiento
    }

    /// <summary>
    /// EForPag and EForPagos agree on 1 and 2 but differ at 3 (fpTodas against
    /// fpFinanciacionPropia), so a value cast between them changes meaning.
    /// </summary>
    public enum EForPag : short
    {
      fpContado = 1,
      fpCtaCte,
      fpTodas,
      fpNinguna
    }

    public enum EForPagos : short
    {
      fpContado = 1,
      fpCtaCte,
      fpFinanciacionPropia
    }

    public enum EGruposConfigERP
    {
      Comprobantes = 1,
      Exportaciones,
      Impuestos,
      Parametros,
      Diseños,
      Cubos,
      ServiciosXML,
      CasosUso,
      Transacciones
    }

    public enum EIdentificadores
    {
      idCUIT = 1,
      idCUIL,
      idDNI,
      idLC,
      idLE
    }

    /// <summary>
    /// Values count from iCompras 1 to iImpuestosInternos 34.
    /// </summary>
    public enum EImputaciones
    {
      iCompras = 1,
      iIVA_Credito_Fiscal,
      iProveedores,
      iVentas,
      iIVA_Debito_Fiscal,
      iDeudores,
      iPercepciones_IVA,
      iDescuentos_Ventas,
      iCajas,
      iCheques_Cartera,
      iBancos,
      iPercepciones_IngBrutos,
      iRetenciones_IVA_Cobranza,
      iRetenciones_IngBrutos_Cobranza,
      iRetenciones_Ganancias_Cobranza,
      iRetenciones_IVA_Pagos,
      iRetenciones_IngBrutos_Pagos,
      iRetenciones_Ganancias_Pagos,
      iIngresos_Deducciones,
      iEgresos_Deducciones,
      iAnticipos_Proveedores,
      iAnticipos_Deudores,
      iIngresos_Deducciones2,
      iEgresos_Deducciones2,
      iDescuentos_Cobranzas,
      iTarjetas,
      iPresentacionTarjetas,
      iRetenciones_Municipal_Cobranza,
      iRetenciones_Municipal_Pagos,
      iRetenciones_Varias_Cobranza,
      iRetenciones_Varias_Pagos,
      iPercepciones_Ganancias,
      iPercepciones_Varias,
      iImpuestosInternos,
      // Imputation kinds the automatic-entry rules (AUTOASIENTOS CODIMP) name in BEComproCon.ImportacionAfip/.GenerarDetalleAutoAsiento; no file
      // gives their numbers (the code compares them by name), so they follow the ones above without clashing.
      ARTICULOS = 101,
      /// <summary>
      /// From ARTICULOS 101 the names count up by one, to DESCUENTO_EN_FACTURA at 126.
      /// </summary>
      PrecioFinal,
      TOTAL,
      TOTALCLIENTES,
      EFECTIVO,
      CCNONEDITABLE,
      CCEDITABLE,
      RETDRG,
      RETIVA,
      RETGAN,
      TRANSFERENCIAS,
      CHEQUES3,
      DESCUENTOS,
      RETENCIONES1,
      RETENCIONES2,
      RETENCIONES3,
      RETENCIONES4,
      RETENCIONES5,
      RETENCIONES6,
      RETENCIONESA,
      RETENCIONESB,
      RETENCIONESC,
      RETENCIONESD,
      CUPONESENLIQ,
      PERCEPCIONES_1,
      DESCUENTO_EN_FACTURA
    }

    public enum ELibIVA : short
    {
      liVentas = 1,
      liCompras,
      liNinguno,
      liTodos
    }

    /// <summary>
    /// Firebird_3 has no initializer and is 0. Firebird is also 0 and POSTGRE_SQL equals
    /// PostgreSQL_16 (16), so converting one of those values back to a name can give either alias.
    /// </summary>
    public enum EMotores : short
    {
      Firebird_3,
      MySQL_8 = 1,
      Firebird_DBContextLite = 3,
      Firebird_3_Compress = 11,
      PostgreSQL_16 = 16,
      // Names the migration helpers (BE_Cuentas MigracionHelper, MigracionPGHelper) use: Firebird and
      // PostgreSQL are the engines above; SQL Server (a migration source only) no file gives a number.
      Firebird = Firebird_3,
      POSTGRE_SQL = PostgreSQL_16,
      SQL_SERVER = 20,
      // Names ImpresionService uses (an engine to open the environment with, and "not set yet"); no file gives their numbers.
      MariaDb = 2,
      NoDefinido = -1
    }

    public enum EPerfiles
    {
      tpVentas = 1,
      tpCompras,
      tpNinguno,
      tpAmbos
    }

    /// <summary>
    /// Many names alias the same design value; LibroDiario, LibroDiarioConsulta and eLibroDiario
    /// are all 50. Parsing works for every alias, but ToString on a shared value returns only one
    /// of them.
    /// </summary>
    public enum EReportesSistema
    {
      eAsientos = 10,
      ePercepciones = 20,
      eRetenciones = 30,
      eBalance = 40,
      eLibroDiario = 50,
      eCuentas = 60,
      eResumenIVA = 70,
      eCierreIVA = 100,
      eTraspasoCajas = 110,
      eLibroIva = 120,
      eLibroBanco = 130,
      eBalanceImpreso = 140,
      eMayor = 150,
      eMovCtaCteDeudor = 160,
      eMovCtaCteAcreedor = 170,
      eMovCtaCteDeudorFormasPago = 180,
      eMovCtaCteAcreedorFormasPago = 190,
      eListadoComprobantes = 200,
      eListadoComprobantesStock = 210,
      ElementosDetalle = 220,
      ControlesStock = 230,
      Stock = 240,
      Acopios = 250,
      GdePortesClientes = 260,
      CCCompras = 270,
      GdePortesPeriodos = 280,
      Cortes = 290,
      // Names the API's account-movement reports use for the same designs.
      CtaCte_Deu = eMovCtaCteDeudor,
      CtaCte_Acr = eMovCtaCteAcreedor,
      CtaCte_Deu_FPag = eMovCtaCteDeudorFormasPago,
      CtaCte_Acr_FPag = eMovCtaCteAcreedorFormasPago,
      CtaCtePendientes = 300,
      // Names the API's system-report templates and treasury prints use for the same designs.
      Asientos = eAsientos,
      Percepciones = ePercepciones,
      Retenciones = eRetenciones,
      Balance = eBalance,
      LibroDiario = eLibroDiario,
      Cuentas = eCuentas,
      ResumenIva = eResumenIVA,
      TraspasoCaja = eTraspasoCajas,
      TESORER_LibroBanco = eLibroBanco,
      // Names the accounting prints (ImpresionContabilidadService) use for the same designs.
      LibroDiarioConsulta = eLibroDiario,
      MovimientosLibroDiario = eAsientos,
      BalanceLibroDiario = eBalance,
      MayorLibroDiario = eMayor,
      ConsultasViejasPrecep = ePercepciones,
      ConsultaRetenciones = eRetenciones,
      LibroBancoPrecep = eLibroIva
    }

    public enum ESujetoImpuesto : short
    {
      Neto = 1,
      TotalIva,
      Comision
    }

    /// <summary>
    /// The account kinds run 1 to 5; the negative values -1 to -3 sit apart from them.
    /// </summary>
    public enum ETipCue : short
    {
      ctClientes = 1,
      ctProveedores,
      ctTitulares,
      ctEgresos_Varios,
      ctIngresos_Varios,
      ctTodos = -1,
      ctDeudores = -2,
      ctAcreedores = -3
    }

    public enum ETipNum : short
    {
      tnIngresado = 1,
      tnGenerador
    }

    public enum ETipo : short
    {
      tcVentas = 1,
      tcCompras,
      tcStock,
      tcCobros,
      tcPagos,
      tcInternos,
      tcRetencionesPagos,
      tcRetencionesCobros
    }

    /// <summary>
    /// Values run 1 to 5. Normal and NORMALES are 1, Apertura 3 and Ajuste 4, aliases of the first
    /// names.
    /// </summary>
    public enum ETipoAsientos
    {
      taDiariosAutomaticos = 1,
      taDiariosManuales,
      taInicioEjercicio,
      taCierreEjercicio,
      taAjusteXInflacion,
      // Names BE_Contabilidad and BE_Comprobantes use: an entry made from a voucher is automatic, the
      // result-closing entry is the year's closing (its query leaves out TIPO_ 4), its reversal the opening.
      Normal = taDiariosAutomaticos,
      NORMALES = taDiariosAutomaticos,
      Ajuste = taCierreEjercicio,
      Apertura = taInicioEjercicio
    }

    /// <summary>
    /// A combined value adds a cost part (1 or 2) to a price part (10 or 20), so
    /// tcCosSumar_PreIndep is 2 + 10 = 12.
    /// </summary>
    public enum ETipoComp : short
    {
      tcCosIndep = 1,
      tcCosSumar,
      tcPreIndep = 10,
      tcPreSumar = 20,
      tcCosIndep_PreIndep = 11,
      tcCosIndep_PreSumar = 21,
      tcCosSumar_PreIndep = 12,
      tcCosSumar_PreSumar = 22,
      // Composition kinds (ARTICLE TIPCOM_) BEComproCon.Detalles and BEComproNoCon switch on; no file gives their
      // numbers (the code compares them by name), so they take values that don't clash with the ones above.
      Combo = 30,
      /// <summary>
      /// Names after Combo count on from 30, up to menuwmstock at 37.
      /// </summary>
      CodigosBarraGS1,
      Receta,
      Recetax100,
      composicion,
      composicionstock,
      menuwm,
      menuwmstock
    }

    public enum ETipoImpuesto : short
    {
      Nacional = 1,
      Provincial,
      Municipal
    }

    public enum ETiposArchivoTransac
    {
      Productos = 1,
      RemitosStock,
      RemitosValorizados,
      Precios,
      RespuestaDeVenta,
      NotificacionesDePedidos,
      Ventas,
      Liquidaciones,
      OtrasExportaciones,
      PedidosNoCon,
      VentasDraleLia
    }

    public enum ETiposChequeras
    {
      tchManual = 1,
      tchPreimpresa
    }

    /// <summary>
    /// DExportaciones and EntradaExportaciones follow Exportaciones as 91 and 92, and PlanTran
    /// follows DestinosTran as 131.
    /// </summary>
    public enum ETiposConfigERP
    {
      Comprobantes = 10,
      AutoAsiento = 20,
      Talonarios = 30,
      ComproXTal = 40,
      Impuestos = 50,
      TBL_COMPRO_IVA = 60,
      Arbol = 70,
      UsosDefinidos = 71,
      Parametros = 80,
      Exportaciones = 90,
      DExportaciones,
      EntradaExportaciones,
      EstiloImpresion = 100,
      DetCubo = 110,
      XMLServicios = 120,
      DestinosTran = 130,
      PlanTran,
      ContadorPortal = 140
    }

    public enum ETiposDeUsuarios : short
    {
      Interno = 0,
      Cliente = 10,
      Vendedor = 20,
      Root = 30,
      Administrador = 40,
      // Name ImpresionService sets before the user logs in; no file gives its number.
      NoIdentificado = -1
    }

    /// <summary>
    /// Values run from eiSJ 1 to eiHuella 12, then eiStandard14 14, eiAtlas 15, eiAtlas2 16, then
    /// eiArtComp 19 up to eiEpsonTicket 24; no name has 13, 17 or 18.
    /// </summary>
    public enum EnEstiloImpresion
    {
      eiSJ = 1,
      eiCRS,
      eiEnter,
      eiZallario,
      eiPotrerillo,
      eiACity,
      eiDobleA4,
      eiFacuraA,
      eiFacturaB,
      eiBasalto,
      eiGalvotia,
      eiHuella,
      eiStandard14 = 14,
      eiAtlas,
      eiAtlas2,
      eiArtComp = 19,
      eiHasar615,
      eiVital,
      eiNorroza,
      eiEpsonFiscal,
      eiEpsonTicket
    }

    public enum EnTipoImagenes
    {
      tiIconos_16 = 1,
      tiIconos_32,
      tiFotos
    }

    public enum EnTipoImpresion
    {
      tiFis_Hasar = 1,
      tiMat_Escp2,
      tiWindows
    }

    /// <summary>
    /// Counts from Pendiente 0 to SinStock 4.
    /// </summary>
    public enum EstadosLineasPedidos
    {
      Pendiente,
      EnProceso,
      Terminado,
      Skipeado,
      SinStock
    }

    /// <summary>
    /// Values 1 to 4, then PENDIENTE 10 and COBRADO 11.
    /// </summary>
    public enum EstadosTarjeta
    {
      etCartera = 1,
      etPresentado,
      etLiquidado,
      etEntregado,
      // Coupon states BEComproCon.GenerarDetalleAutoAsiento writes; no file gives their numbers.
      PENDIENTE = 10,
      COBRADO
    }

    public enum TipoTransaccionPosNet
    {
      Venta = 1,
      AnulacionVenta,
      Devolucion,
      AnulacionDevolucion
    }
  }
}
