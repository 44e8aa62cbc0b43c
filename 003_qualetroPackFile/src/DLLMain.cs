/*
 * Keeps a set of named byte blobs in memory and reads or writes them as one pack file, which is a
 * List of FileEntry serialized with BinaryFormatter inside a Deflate stream. Entries come in
 * through the add, update and merge methods. When 暗号化キー is set, add and update encrypt the content
 * with AES. Entries go out through バイナリ配列として取得, which decrypts and which the typed getters and 保存
 * call. The files list stays null until the first add or a successful load. The key and IV are
 * rebuilt from the password and ソルト on every call, so both must match the values used when an
 * entry was stored. Loading limits which types may be restored through FileEntryBinder.
 */
using Produire;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Drawing;
using System.Reflection;
using Produire.CoreLibrary;
using PackFile;

namespace qualetro_PackFile
{
  public class パックファイル : IProduireClass
  {
    public パックファイル()
    {
      //zlib.ZlibCodecが見つからないというエラー対策
      AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(MyResolveEventHandler);
      // Removing before adding keeps a single subscription however many instances are created,
      // since the same static method compares equal to itself.
      AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
    }

    /// <summary>
    /// Created on first use by GetAlgorithm and shared by Encrypt and Decrypt, which overwrite its
    /// Key and IV on every call.
    /// </summary>
    private AesManaged encrypt_algorithm;
    private string encrypt_key;
    private string pack_file_name = "";
    /// <summary>
    /// Null until the first add or load; methods that need entries throw while it is null, whereas
    /// ファイル数, データが存在 and ファイル一覧を取得 treat it as empty.
    /// </summary>
    private List<PackFile.FileEntry> files;

    public string ファイル名
    {
      get { return pack_file_name; }
      set { pack_file_name = value; }
    }

    public string 暗号化キー
    {
      get { return encrypt_key; }
      set { encrypt_key = value; }
    }

    private Encoding encode = Encoding.UTF8;
    /// <summary>
    /// Key and IV are both derived from this together with the password, so entries stored under
    /// one salt decrypt only with that same salt.
    /// </summary>
    private byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

    /// <summary>
    /// The string becomes bytes with the 文字コード in force when it is set, so set 文字コード first if it
    /// differs; the getter decodes with whatever encoding is current.
    /// </summary>
    public string ソルト
    {
      get { return encode.GetString(salt); }
      set { salt = encode.GetBytes(value); }
    }

    public Encoding 文字コード
    {
      get { return encode; }
      set { encode = value; }
    }

    public int ファイル数
    {
      get
      {
        if (files == null) return 0;
        return files.Count;
      }
    }

    [自分("へ")]
    public void 読み込む(
      [から] [省略("")] string filename = "")
    {
      // An argument replaces the stored name only when that file exists, so a failed check keeps
      // the previous name.
      if (filename == "" && pack_file_name == "")
        throw new ProduireException("パックファイルのファイル名が指定されていません。");
      if (filename == "")
      {
        if (!File.Exists(pack_file_name))
          throw new ProduireException("「" + pack_file_name + "」が見つかりません。");
      }
      else
      {
        if (File.Exists(filename))
          pack_file_name = filename;
        else
          throw new ProduireException("「" + filename + "」が見つかりません。");
      }
      try
      {
        using (Stream fs = new FileStream(pack_file_name, FileMode.Open, FileAccess.Read))
        {
          using (Stream comp = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress))
          {
            var bf = new BinaryFormatter();
            bf.Binder = new PackFile.FileEntryBinder();
            // Replaces the whole in-memory list, so entries added before loading are dropped.
            files = (List<PackFile.FileEntry>)bf.Deserialize(comp);
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure, including a type rejected by FileEntryBinder or a root object that is not a
        // List of FileEntry, comes out as a ProduireException with the original message and stack
        // trace.
        throw new ProduireException(ex.Message + "\n" + ex.StackTrace);
      }
    }

    [自分("を")]
    public void 保存する(
      [へ] [省略("")] string filename = "")
    {
      // An empty list left by すべて消す is still written; only a list that was never filled is
      // refused.
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");
      if (filename == "" && pack_file_name == "")
        throw new ProduireException("パックファイルのファイル名が指定されていません。");
      if (filename != "")
        pack_file_name = filename;

      // Sorting is in place, so the order later returned by ファイル一覧を取得 changes too; string.Compare
      // here follows the current culture.
      files.Sort((a,b) => string.Compare(a.FileName,b.FileName));
      try
      {
        // FileMode.Create truncates an existing file of this name.
        using (Stream fs = new FileStream(pack_file_name, FileMode.Create, FileAccess.Write))
        {
          using (Stream comp = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionLevel.Optimal))
          {
            var bf = new BinaryFormatter();
            bf.Serialize(comp, this.files);
          }
        }
      }
      catch (Exception ex)
      {
        throw new ProduireException(ex.Message + "\n" + ex.StackTrace);
      }
    }

    [手順名("ファイルから", "追加")]
    [自分("へ")]
    public void ファイルから追加(
      [を] string src_filename,
      [として][省略("")] string dest_filename = "")
    {
      if (!File.Exists(src_filename))
        throw new ProduireException("指定されたファイル「" + src_filename + "」が見つかりません。");

      // By default only the last path part is kept, e.g. "C:\data\a.png" is stored as "a.png".
      if (dest_filename == "") dest_filename = Path.GetFileName(src_filename);
      バイナリ配列から追加(File.ReadAllBytes(src_filename), dest_filename);
    }

    [手順名("バイナリ配列から", "追加")]
    [自分("へ")]
    public void バイナリ配列から追加(
      [を] byte[] content,
      [として] string dest_filename)
    {
      if (files == null) 
        files = new List<FileEntry>();
      // Example: "C:/img/a.png" becomes "C:\img\a.png" and then "img\a.png"; a drive prefix is
      // removed only at the very start.
      dest_filename = dest_filename.Replace("/", @"\");
      dest_filename = Regex.Replace(dest_filename, @"^[A-Za-z]:\\", "");

      // The duplicate check uses the normalized name and an exact, case-sensitive match.
      if (データが存在(dest_filename))
        throw new ProduireException("「" + dest_filename + "」という名前のファイルがすでに登録されています。");

      // Content is stored already encrypted, so reading it back needs the same key and salt.
      if (encrypt_key != null && encrypt_key != "")
        content = Encrypt(content);

      files.Add(new FileEntry(){
          FileName = dest_filename, 
          FileContent = content,
          CreatedTime = DateTime.Now,
          UpdatedTime = DateTime.Now});
    }

    [手順名("ファイルから", "更新")]
    [自分("へ")]
    public void ファイルから更新(
      [で] string src_filename,
      [を][省略("")] string dest_filename = "")
    {
      if (!File.Exists(src_filename))
        throw new ProduireException("指定されたファイル「" + src_filename + "」が見つかりません。");

      if (dest_filename == "") dest_filename = Path.GetFileName(src_filename);
      バイナリ配列から更新(File.ReadAllBytes(src_filename), dest_filename);
    }

    [手順名("パックファイルから", "更新")]
    [自分("へ")]
    public void パックファイルから更新(
      [で] string filename)
    {
      // A merge needs an existing list; an instance with nothing added or loaded is refused even
      // if the source has entries.
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      if (!File.Exists(filename))
        throw new ProduireException("指定されたファイル「" + filename + "」が見つかりません。");

      List<PackFile.FileEntry> src;
      try
      {
        using (Stream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
        {
          using (Stream comp = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress))
          {
            var bf = new BinaryFormatter();
            bf.Binder = new PackFile.FileEntryBinder();
            // Same reading path as 読み込む, but the result is kept apart and the stored pack file
            // name is left unchanged.
            src = (List<PackFile.FileEntry>)bf.Deserialize(comp);
          }
        }
      }
      catch (Exception ex)
      {
        throw new ProduireException(ex.Message + "\n" + ex.StackTrace);
      }
      // 読み込んだエントリから自分のファイルリストに、
      // ファイル名が重複するものがあるかどうかを探す。重複するものがあれば、
      // 自分のファイルリストのファイルを更新し、なければ追加する。
      // ただし自分のファイルが暗号化されていても、src の方はされていない前提。
      foreach (PackFile.FileEntry f in src.ToArray())
      {
        // Matching is by exact name; an existing entry keeps its CreatedTime and takes the
        // source's content and UpdatedTime, while a new entry copies all four fields.
        if (データが存在(f.FileName))
        {
          PackFile.FileEntry me = files.Find(x => x.FileName == f.FileName);
          me.FileContent = f.FileContent;
          me.UpdatedTime = f.UpdatedTime;
        }
        else
        {
          files.Add(new FileEntry(){
              FileName = f.FileName, 
              FileContent = f.FileContent,
              CreatedTime = f.CreatedTime,
              UpdatedTime = f.UpdatedTime});
        }
      }
    }

    [手順名("バイナリ配列から", "更新")]
    [自分("へ")]
    public void バイナリ配列から更新(
      [を] byte[] content,
      [で] string dest_filename)
    {
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      // The name is looked up as given, without the slash and drive-letter handling that adding
      // applies, so "img/a.png" does not find an entry added under that name, which was stored as
      // "img\a.png".
      if (!データが存在(dest_filename))
        throw new ProduireException("「" + dest_filename + "」という名前のファイルは登録されていません。");

      if (encrypt_key != null && encrypt_key != "")
        content = Encrypt(content);

      var entry = files.Find(x => x.FileName == dest_filename);
      entry.FileContent = content;
      // CreatedTime is left unchanged.
      entry.UpdatedTime = DateTime.Now;
    }

    [動詞("消す", "削除")]
    [自分から] //補語がないため
    public void 消す(
      [を] string filename)
    {
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      if (!データが存在(filename))
        throw new ProduireException("指定されたファイル「" + filename + "」がパックファイルに見つかりませんでした。");

      // Looping over a copy allows removal from the list inside the loop, and every entry with the
      // name is removed.
      foreach (PackFile.FileEntry f in files.ToArray())
      {
        if (f.FileName == filename)
          files.Remove(f);
      }
    }

    [動詞("すべて消す", "クリア")]
    [自分("を")]
    public void すべて消す()
    {
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      files.Clear();
    }

    [動詞("存在")]
    [自分("に")]
    [補語("データが")]
    public bool データが存在(
      [という] string filename)
    {
      if (files == null) return false;
      // String equality here is ordinal, so "A.txt" and "a.txt" are different entries.
      return files.Exists(x => x.FileName == filename);
    }

    [自分から] //補語がないため
    [手順名("画像として", "取得")]
    public System.Drawing.Image 画像として取得(
      [を] string filename,
      [で][省略(null)] Encoding FileEncode = null)
    {
      var bytes = バイナリ配列として取得(filename);
      // The stream stays open for the image's lifetime, as GDI+ may read from it later.
      var ms = new MemoryStream(bytes);
      return System.Drawing.Image.FromStream(ms);
    }

    [自分から] //補語がないため
    [手順名("アイコンとして", "取得")]
    public System.Drawing.Icon アイコンとして取得(
      [を] string filename,
      [で][省略(null)] Encoding FileEncode = null)
    {
      var bytes = バイナリ配列として取得(filename);
      using (var ms = new MemoryStream(bytes))
      {
        return new System.Drawing.Icon(ms);
      }
    }

    [自分から] //補語がないため
    [手順名("文字列として", "取得")]
    public string 文字列として取得(
      [を] string filename,
      [で][省略(null)] Encoding FileEncode = null)
    {
      // Without an argument the text is decoded with 文字コード, or with UTF-8 when that is null.
      FileEncode = FileEncode ?? (encode == null ? new UTF8Encoding(false) : encode);
      var bytes = バイナリ配列として取得(filename);
      return FileEncode.GetString(bytes);
    }

    [自分から] //補語がないため
    [手順名("バイナリ配列として", "取得")]
    public byte[] バイナリ配列として取得(
      [を] string filename)
    {
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      if (!データが存在(filename))
        throw new ProduireException("指定されたファイル「" + filename + "」がパックファイルに見つかりませんでした。");

      var entry = files.Find(x=> x.FileName == filename);
      byte[] bytes = entry.FileContent;
      // Decryption follows the key set now, not how the entry was stored; with no key, the stored
      // bytes are returned as they are.
      if (encrypt_key != null && encrypt_key != "")
        bytes = Decrypt(bytes);
      return bytes;
    }

    [自分から] //補語がないため
    [手順名("効果音として", "取得")]
    public WaveSoundFile 効果音として取得(
      [を] string filename)
    {
      var bytes = バイナリ配列として取得(filename);
      return new WaveSoundFile(bytes);
    }

    [自分から] //補語がないため
    public void 保存(
      [を] string src_filename,
      [へ][省略("")] string dest_filename = "")
    {
      var current = Directory.GetCurrentDirectory();
      string base_dir = null;
      // With no destination, the entry name is placed under the current folder, e.g. "img\a.png"
      // goes to the current folder plus "\img\a.png". A destination ending in "\" is treated as a
      // folder, and any other value is the full target file name and gets no folder check.
      if (dest_filename == "")
      {
        base_dir = current;
        dest_filename = current + @"\" + src_filename;
      }
      else if (dest_filename.EndsWith(@"\"))
      {
        base_dir = dest_filename;
        dest_filename += src_filename;
      }
      // The path is resolved before checking, so ".." parts in the entry name count toward the
      // result. Backslashes become this system's separator, as they are on Windows.
      dest_filename = Path.GetFullPath(dest_filename.Replace('\\', Path.DirectorySeparatorChar));
      // Example: folder "C:\out\" and entry "..\a.txt" resolve to "C:\a.txt", which is outside and
      // rejected.
      if (base_dir != null && !IsInsideFolder(base_dir, dest_filename))
        throw new ProduireException("「" + src_filename + "」は保存先フォルダの外を指しています。");
      var dir = Path.GetDirectoryName(dest_filename);
      // Parent folders of nested entry names are created before writing.
      if (dir != "" && !Directory.Exists(dir))
        Directory.CreateDirectory(dir);
      File.WriteAllBytes(dest_filename, バイナリ配列として取得(src_filename));
    }

    private static bool IsInsideFolder(string folder, string full_path)
    {
      var root = Path.GetFullPath(folder.Replace('\\', Path.DirectorySeparatorChar));
      // The trailing separator stops a sibling such as "C:\out2\x" from counting as inside
      // "C:\out"; case is ignored.
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
      return full_path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    [自分から] //補語がないため
    [手順名("ファイル一覧を", "取得")]
    public string[] ファイル一覧を取得(
      [で][省略("")] string wildcard = "")
    {
      if (files == null) return new string[0];
      var list = files.Select(x => x.FileName).ToList();
      if (wildcard != "")
      {
        wildcard = wildcard.Replace("/", @"\");
        Regex RegexWild = new Regex(WildcardToRegex(wildcard), RegexOptions.IgnoreCase);
        list = list.FindAll(x=> RegexWild.IsMatch(x));
      }
      return list.ToArray();
    }

    [自分から] //補語がないため
    [手順名("作成日を", "取得")]
    public DateTime? 作成日を取得(
      [で] string filename)
    {
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      if (!データが存在(filename))
        throw new ProduireException("指定されたファイル「" + filename + "」がパックファイルに見つかりませんでした。");

      var entry = files.Find(x=> x.FileName == filename);
      // Nullable because an entry read from a pack file may carry no time; entries added here
      // always get one.
      return entry.CreatedTime;
    }

    [自分から] //補語がないため
    [手順名("更新日を", "取得")]
    public DateTime? 更新日を取得(
      [で] string filename)
    {
      if (files == null) throw new ProduireException("パックファイルに何も登録されていません。");

      if (!データが存在(filename))
        throw new ProduireException("指定されたファイル「" + filename + "」がパックファイルに見つかりませんでした。");

      var entry = files.Find(x=> x.FileName == filename);
      return entry.UpdatedTime;
    }

    #region 暗号化/復号化関係

    //zlib.ZlibCodecが見つからないというエラー対策
    private static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
      // Only a request for this assembly's own name, as a saved pack names it, is answered here.
      var self = typeof(パックファイル).Assembly;
      // Only simple names are compared, so a request naming any version, culture or key token
      // under this name receives the loaded assembly.
      return new AssemblyName(args.Name).Name == self.GetName().Name ? self : null;
    }

    protected SymmetricAlgorithm GetAlgorithm()
    {
      if (this.encrypt_algorithm == null)
      {
        // AesManaged defaults to a 256-bit key, a 128-bit block, CBC mode and PKCS7 padding.
        this.encrypt_algorithm = new AesManaged();
      }
      return this.encrypt_algorithm;
    }

    private byte[] Encrypt(byte[] bytes)
    {
      SymmetricAlgorithm alg = this.GetAlgorithm();

      byte[] key;
      byte[] iv;
      this.GenerateKeyFromPassword(alg.KeySize, out key, alg.BlockSize, out iv);
      alg.Key = key;
      alg.IV = iv;

      ICryptoTransform encryptor = alg.CreateEncryptor();
      // PKCS7 always adds 1 to 16 bytes, so 10 bytes become 16 and 16 bytes become 32.
      byte[] ret = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
      encryptor.Dispose();
      return ret;
    }
    private byte[] Decrypt(byte[] bytes)
    {
      SymmetricAlgorithm alg = this.GetAlgorithm();

      byte[] key;
      byte[] iv;
      this.GenerateKeyFromPassword(alg.KeySize, out key, alg.BlockSize, out iv);
      alg.Key = key;
      alg.IV = iv;

      ICryptoTransform decryptor = null;
      try
      {
        decryptor = alg.CreateDecryptor();
        return decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
      }
      catch (CryptographicException ex)
      {
        // A wrong key or salt can show up here as a padding error, which is rethrown as a
        // ProduireException.
        throw new ProduireException("復号化に失敗しました。\n" + ex.Message);
      }
      finally
      {
        if (decryptor != null)
          decryptor.Dispose();
      }
    }

    private void GenerateKeyFromPassword(int keySize, out byte[] key, int blockSize, out byte[] iv)
    {
      // The same password and salt always give the same byte sequence, which is what lets Decrypt
      // rebuild the key and IV that Encrypt used.
      var deriveBytes = new Rfc2898DeriveBytes(this.encrypt_key, this.salt);
      deriveBytes.IterationCount = 1000;
      key = deriveBytes.GetBytes(keySize / 8);
      // With the defaults of 256 and 128, the key is the first 32 derived bytes and the IV is the
      // next 16.
      iv = deriveBytes.GetBytes(blockSize / 8);
    }
    #endregion

    #region wildcard 関係
    private string WildcardToRegex(string pattern)
    {
      //まず image 内の /, \ を [/\\] に変換する必要があるので、そのための処理がややこしくなっている。
      var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
      // Trace for "*.txt": escaping gives \*\.txt, then .*\.txt, then ^.*\.txt$, which has no
      // separator to widen.
      regex = Regex.Replace(regex, @"(\\\\|/)", @"[\\/]");
      // *.* は .* にしてパスも含めて一致するように。
      regex = regex.Replace(@".*\..*", @".*");

      // ".*\." を別にしているのは、文字列長が同じになるから。
      regex = regex.Replace(@".*\.[\\/]", @"[^.]+[\\/]");
      // Example: "*." becomes ^[^.]+$, which matches names with no dot anywhere, including in
      // folder parts.
      regex = regex.Replace(@".*\.$", @"[^.]+$");

      return regex;
    }

    #endregion
  }
}


namespace PackFile
{
  /// <summary>
  /// パックファイルの内容をあらわすクラス。
  /// </summary>
  [Serializable]
    internal class FileEntry {
    /// <summary>
    /// ファイル名 A\B\C.txt というような形式のパス。
    /// </summary>
    public String FileName {get; set;}

    /// <summary>
    /// ファイルの内容。
    /// </summary>
    public byte[] FileContent {get; set;}

    /// <summary>
    /// ファイルの作成日時
    /// </summary>
    public DateTime? CreatedTime {get; set;}

    /// <summary>
    /// ファイルの最終更新日時
    /// </summary>
    public DateTime? UpdatedTime {get; set;}
  }

  /// <summary>
  /// パックファイルの読み込み時に、想定した型以外の復元を拒否するクラス。
  /// </summary>
  internal sealed class FileEntryBinder : SerializationBinder
  {
    public override Type BindToType(string assemblyName, string typeName)
    {
      // Returning null lets the formatter resolve the type normally, and that happens only for
      // FileEntry, its array and List, DateTime and nullable DateTime.
      if (typeName == typeof(FileEntry).FullName
        || typeName == typeof(FileEntry).FullName + "[]"
        || typeName.StartsWith("System.Collections.Generic.List`1[[" + typeof(FileEntry).FullName + ",")
        || typeName.StartsWith("System.Nullable`1[[System.DateTime,")
        || typeName == "System.DateTime")
        return null;
      // Thrown inside Deserialize, so 読み込む and パックファイルから更新 report it through their catch blocks.
      throw new SerializationException("許可されていない型が含まれています: " + typeName);
    }
  }
}
