/*
 * Parses and writes a volume's .encfs6.xml settings. ParseConfigStream reads the
 * boost_serialization XML into an EncFSConfig and refuses settings the rest of the code cannot
 * open, WriteConfigStream writes an EncFSConfig back in the same layout, and CreateDefault gives
 * the starting values for a new volume. EncFSFilenameEncryptionAlgorithm maps the stored
 * name-coding name onto a known algorithm, and the parser uses that mapping to reject unknown
 * ones. Flags are stored as 0 or 1 and read back as nonzero, and the key data and salt are base64.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace EncFS {
  public enum EncFSKnownFilenameEncryptionAlgorithm {
    Unknown,
    NullFilenameEncryptionAlgorithm,
    BlockFilenameEncryptionAlgorithm,
    Block32FilenameEncryptionAlgorithm,
    StreamFilenameEncryptionAlgorithm
  }

  /// <summary>
  /// The nameAlg element of the settings file: a name and an interface version.
  /// </summary>
  public sealed class EncFSFilenameEncryptionAlgorithm {
    public string Name { get; private set; }
    public int Major { get; private set; }
    public int Minor { get; private set; }

    public EncFSFilenameEncryptionAlgorithm(string name, int major, int minor) {
      Name = name;
      Major = major;
      Minor = minor;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. The parser trims the name first, so whitespace from
    /// the XML does not push a known name into Unknown.
    /// </summary>
    public EncFSKnownFilenameEncryptionAlgorithm KnownFilenameEncryptionAlgorithm {
      get {
        switch (Name) {
          case "nameio/null":
            return EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm;
          case "nameio/block":
            return EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm;
          case "nameio/block32":
            return EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm;
          case "nameio/stream":
            return EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm;
          default:
            return EncFSKnownFilenameEncryptionAlgorithm.Unknown;
        }
      }
    }

    /// <summary>
    /// Gives, for example, "nameio/block 4.0"; the parser uses it in its rejection message.
    /// </summary>
    public override string ToString() {
      return Name + " " + Major + "." + Minor;
    }
  }

  /// <summary>
  /// The settings of a volume, as stored in its .encfs6.xml. Key sizes are in bits, the block size
  /// in bytes.
  /// </summary>
  public class EncFSConfig {
    public int Version { get; set; }
    public string Creator { get; set; }
    public string CipherName { get; set; }
    public int CipherMajor { get; set; }
    public int CipherMinor { get; set; }
    public EncFSFilenameEncryptionAlgorithm FilenameAlgorithm { get; set; }
    public int KeySize { get; set; }
    public int BlockSize { get; set; }
    public bool PlainData { get; set; }
    public bool UniqueIV { get; set; }
    public bool ChainedNameIV { get; set; }
    public bool ExternalIVChaining { get; set; }
    public int BlockMACBytes { get; set; }
    public int BlockMACRandBytes { get; set; }
    public bool AllowHoles { get; set; }
    public byte[] EncodedKeyData { get; set; }
    public byte[] SaltData { get; set; }
    public int KdfIterations { get; set; }
    public int DesiredKDFDuration { get; set; }
  }

  public static class EncFSConfigFactory {
    /// <summary>
    /// The settings that `encfs --standard` makes. The salt and the volume key are made when the
    /// settings are written.
    /// </summary>
    public static EncFSConfig CreateDefault() {
      // Only the salt's length, 20, counts here: CreateVolumeKey replaces its bytes with random
      // ones of the same length and also fills EncodedKeyData, which is left null until then.
      return new EncFSConfig {
        Version = 20100713,
        Creator = "EncFS client suite",
        CipherName = "ssl/aes",
        CipherMajor = 3,
        CipherMinor = 0,
        FilenameAlgorithm = new EncFSFilenameEncryptionAlgorithm("nameio/block", 4, 0),
        KeySize = 192,
        BlockSize = 1024,
        UniqueIV = true,
        ChainedNameIV = true,
        AllowHoles = true,
        SaltData = new byte[20],
        KdfIterations = 200000,
        DesiredKDFDuration = 500
      };
    }
  }

  public static class EncFSConfigParser {
    /// <summary>
    /// Reads the settings by element name under boost_serialization/cfg. Not such XML raises
    /// EncFSInvalidConfigException; settings that this code cannot open raise
    /// EncFSUnsupportedException.
    /// </summary>
    public static EncFSConfig ParseConfigStream(Stream stream) {
      XElement cfg;
      try {
        // XmlReaderSettings defaults to DtdProcessing.Prohibit, which throws on a DOCTYPE, and
        // files from WriteConfigStream carry one, so it is ignored instead. The reader leaves the
        // stream open, so the caller disposes it.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
        using (var reader = XmlReader.Create(stream, settings)) {
          // Only the cfg child matters and the root's own name is not checked. A document with no
          // root or no cfg gives null, which is refused below.
          cfg = XDocument.Load(reader).Root?.Element("cfg");
        }
      } catch (XmlException ex) {
        throw new EncFSInvalidConfigException("The settings file is not XML", ex);
      }
      if (cfg == null) {
        throw new EncFSInvalidConfigException("The settings file has no boost_serialization/cfg element");
      }
      var config = new EncFSConfig();
      // A missing element raises EncFSInvalidConfigException from Required, and a bad number or
      // bad base64 raises FormatException, which is rewrapped below. encodedKeySize and saltLen
      // are not read, because the lengths come from the decoded base64.
      try {
        config.Version = ReadInt(cfg, "version");
        // creator is optional: casting a missing element to string gives null instead of throwing.
        config.Creator = (string) cfg.Element("creator");
        var cipher = Required(cfg, "cipherAlg");
        config.CipherName = ((string) Required(cipher, "name")).Trim();
        config.CipherMajor = ReadInt(cipher, "major");
        config.CipherMinor = ReadInt(cipher, "minor");
        var nameAlg = Required(cfg, "nameAlg");
        config.FilenameAlgorithm = new EncFSFilenameEncryptionAlgorithm(((string) Required(nameAlg, "name")).Trim(), ReadInt(nameAlg, "major"), ReadInt(nameAlg, "minor"));
        config.KeySize = ReadInt(cfg, "keySize");
        config.BlockSize = ReadInt(cfg, "blockSize");
        // Any nonzero value counts as true, which matches the 0 or 1 that WriteConfigStream
        // writes.
        config.PlainData = ReadInt(cfg, "plainData") != 0;
        config.UniqueIV = ReadInt(cfg, "uniqueIV") != 0;
        config.ChainedNameIV = ReadInt(cfg, "chainedNameIV") != 0;
        config.ExternalIVChaining = ReadInt(cfg, "externalIVChaining") != 0;
        config.BlockMACBytes = ReadInt(cfg, "blockMACBytes");
        config.BlockMACRandBytes = ReadInt(cfg, "blockMACRandBytes");
        config.AllowHoles = ReadInt(cfg, "allowHoles") != 0;
        // Trim drops the newlines that WriteConfigStream puts around the base64.
        config.EncodedKeyData = Convert.FromBase64String(((string) Required(cfg, "encodedKeyData")).Trim());
        config.SaltData = Convert.FromBase64String(((string) Required(cfg, "saltData")).Trim());
        config.KdfIterations = ReadInt(cfg, "kdfIterations");
        config.DesiredKDFDuration = ReadInt(cfg, "desiredKDFDuration");
      } catch (FormatException ex) {
        throw new EncFSInvalidConfigException("The settings file holds a value that is not a number or base64", ex);
      }
      // These checks run only after everything has parsed, and in this order, so a file with
      // several problems reports the first failing check. All of them raise
      // EncFSUnsupportedException, which keeps a readable but unusable file apart from a broken
      // one. Versions below the one CreateDefault writes are refused.
      if (config.Version < 20100713) {
        throw new EncFSUnsupportedException("Settings version " + config.Version + " is not supported");
      }
      if (config.CipherName != "ssl/aes") {
        throw new EncFSUnsupportedException("Cipher " + config.CipherName + " is not supported");
      }
      if (config.FilenameAlgorithm.KnownFilenameEncryptionAlgorithm == EncFSKnownFilenameEncryptionAlgorithm.Unknown) {
        throw new EncFSUnsupportedException("Name algorithm " + config.FilenameAlgorithm + " is not supported");
      }
      // A zero iteration count or an empty salt means the volume was not keyed with PBKDF2, which
      // EncFSKey.FromPassword needs.
      if (config.KdfIterations <= 0 || config.SaltData.Length == 0) {
        throw new EncFSUnsupportedException("Only PBKDF2 key derivation is supported");
      }
      // The key size is in bits; the three allowed values become 16, 24 or 32 key bytes once
      // divided by 8 elsewhere.
      if (config.KeySize != 128 && config.KeySize != 192 && config.KeySize != 256) {
        throw new EncFSUnsupportedException("Key size " + config.KeySize + " is not supported");
      }
      if (config.PlainData) {
        throw new EncFSUnsupportedException("Plain data volumes are not supported");
      }
      return config;
    }

    /// <summary>
    /// Returns the named child or throws EncFSInvalidConfigException naming it, so every mandatory
    /// setting fails the same way.
    /// </summary>
    private static XElement Required(XElement parent, string name) {
      var element = parent.Element(name);
      if (element == null) {
        throw new EncFSInvalidConfigException("The settings file has no " + name + " element");
      }
      return element;
    }

    private static int ReadInt(XElement parent, string name) {
      // Invariant culture plus Trim make a value such as " 1024\n" parse the same under any
      // machine locale.
      return int.Parse(((string) Required(parent, name)).Trim(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the settings in the form and element order that encfs writes.
    /// </summary>
    internal static void WriteConfigStream(EncFSConfig config, Stream stream) {
      // Turns each flag into 1 or 0, the form the parser reads back as nonzero.
      Func<bool, int> flag = b => b ? 1 : 0;
      // The class_id, tracking_level and version attributes and the element order follow the boost
      // serialization layout; the parser here ignores attributes and order. encodedKeySize and
      // saltLen are written from the array lengths.
      var cfg = new XElement("cfg", new XAttribute("class_id", 0), new XAttribute("tracking_level", 0), new XAttribute("version", 20),
        new XElement("version", config.Version),
        new XElement("creator", config.Creator),
        new XElement("cipherAlg", new XAttribute("class_id", 1), new XAttribute("tracking_level", 0), new XAttribute("version", 0),
          new XElement("name", config.CipherName), new XElement("major", config.CipherMajor), new XElement("minor", config.CipherMinor)),
        new XElement("nameAlg",
          new XElement("name", config.FilenameAlgorithm.Name), new XElement("major", config.FilenameAlgorithm.Major), new XElement("minor", config.FilenameAlgorithm.Minor)),
        new XElement("keySize", config.KeySize),
        new XElement("blockSize", config.BlockSize),
        new XElement("plainData", flag(config.PlainData)),
        new XElement("uniqueIV", flag(config.UniqueIV)),
        new XElement("chainedNameIV", flag(config.ChainedNameIV)),
        new XElement("externalIVChaining", flag(config.ExternalIVChaining)),
        new XElement("blockMACBytes", config.BlockMACBytes),
        new XElement("blockMACRandBytes", config.BlockMACRandBytes),
        new XElement("allowHoles", flag(config.AllowHoles)),
        new XElement("encodedKeySize", config.EncodedKeyData.Length),
        new XElement("encodedKeyData", "\n" + Convert.ToBase64String(config.EncodedKeyData) + "\n"),
        new XElement("saltLen", config.SaltData.Length),
        new XElement("saltData", "\n" + Convert.ToBase64String(config.SaltData) + "\n"),
        new XElement("kdfIterations", config.KdfIterations),
        new XElement("desiredKDFDuration", config.DesiredKDFDuration));
      var root = new XElement("boost_serialization", new XAttribute("signature", "serialization::archive"), new XAttribute("version", 7), cfg);
      // This DOCTYPE is the reason the parser ignores DTDs.
      var document = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XDocumentType("boost_serialization", null, null, null), root);
      // Output is UTF-8 without a byte-order mark, indented with four spaces. The writer leaves
      // the stream open by default, so the caller still owns it and closes it.
      var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "    " };
      using (var writer = XmlWriter.Create(stream, settings)) {
        document.Save(writer);
      }
    }
  }
}
