/*
 * Keeps the registry as one indented JSON file. Load returns a fresh, unvalidated registry when
 * the file is missing, and it validates every registry it does read.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace RalroRo.Licensing.Core;


public sealed class ProfessionalLicenseRegistryStore
{
 private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){WriteIndented=true,PropertyNameCaseInsensitive=true};
 private readonly string _path;
 public ProfessionalLicenseRegistryStore(string path){_path=Path.GetFullPath(path??throw new ArgumentNullException(nameof(path)));}
 /// <summary>
 /// A JSON literal null makes deserialization return null, which is reported as unreadable data.
 /// </summary>
 public ProfessionalLicenseRegistry Load(){if(!File.Exists(_path))return new();var json=File.ReadAllText(_path,Encoding.UTF8);var loaded=JsonSerializer.Deserialize<ProfessionalLicenseRegistry>(json,JsonOptions)??throw new InvalidDataException("Profesyonel lisans registry JSON okunamadı.");var errors=loaded.Validate();if(errors.Count>0)throw new InvalidDataException("Profesyonel lisans registry invariant hatası: "+string.Join(" | ",errors));return loaded;}
 /// <summary>
 /// SchemaVersion and UpdatedUtc are set on the caller's object before validation, so they change
 /// even if the save is rejected. Data goes to a uniquely named temp file flushed to disk, then
 /// replaces the target and keeps the old copy as .bak; the finally block removes any temp file
 /// left behind.
 /// </summary>
 public async Task SaveAsync(ProfessionalLicenseRegistry registry,CancellationToken cancellationToken=default){ArgumentNullException.ThrowIfNull(registry);registry.SchemaVersion=ProfessionalLicenseSchema.Version;registry.UpdatedUtc=DateTimeOffset.UtcNow;var errors=registry.Validate();if(errors.Count>0)throw new InvalidDataException("Geçersiz profesyonel lisans registry yazılmadı: "+string.Join(" | ",errors));Directory.CreateDirectory(Path.GetDirectoryName(_path)??".");var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";var backup=_path+".bak";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,FileOptions.WriteThrough)){await JsonSerializer.SerializeAsync(stream,registry,JsonOptions,cancellationToken).ConfigureAwait(false);await stream.FlushAsync(cancellationToken).ConfigureAwait(false);stream.Flush(true);}if(File.Exists(_path))File.Replace(temp,_path,backup,true);else File.Move(temp,_path);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
