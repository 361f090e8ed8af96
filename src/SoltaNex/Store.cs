/*
 * Keeps the whole ledger in one SQLite database under a root folder, next to folders for
 * originals, receipt files, exports and backups. An import claims a queue of file paths. Each
 * processed file is committed in one transaction that records its content hash, upserts its
 * receipts as JSON, writes audit lines, marks the queue item done and adds the receipts to the
 * latest batch. Exports are marked per receipt and format, and the one-time migration and
 * deletions take a full backup before they write. Every write that changes receipts also appends
 * to the audit table inside the same transaction, so a rollback leaves no stray log line.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace SoltaNex;

public sealed class Store:IDisposable
{
 public string Root{get;} public SqliteConnection Db{get;}
 /// <summary>
 /// Creating the folders and tables is idempotent, so opening an existing root changes nothing and
 /// a new root is set up on first use.
 /// </summary>
 public Store(string root){Root=root;Directory.CreateDirectory(root);foreach(var d in new[]{"Originals","Receipts","Exports","Backups"})Directory.CreateDirectory(Path.Combine(root,d));
 Db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.Combine(root,"Accounts.db")}.ToString());Db.Open();
 // The composite key on export_marks allows one mark per receipt per format, so a receipt can
 // carry both a simple and a full export stamp.
 using var c=Db.CreateCommand();c.CommandText="PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS scans(hash TEXT PRIMARY KEY, original TEXT NOT NULL, processed TEXT NOT NULL); CREATE TABLE IF NOT EXISTS receipts(id TEXT PRIMARY KEY, body TEXT NOT NULL); CREATE TABLE IF NOT EXISTS audit(stamp TEXT, event TEXT); CREATE TABLE IF NOT EXISTS latest_batch(id TEXT PRIMARY KEY); CREATE TABLE IF NOT EXISTS export_marks(id TEXT NOT NULL, format TEXT NOT NULL, stamp TEXT NOT NULL, PRIMARY KEY(id,format)); CREATE TABLE IF NOT EXISTS scan_queue(id INTEGER PRIMARY KEY, path TEXT NOT NULL, state TEXT NOT NULL, error TEXT NOT NULL DEFAULT '');";c.ExecuteNonQuery();}
 public List<QueueItem> Queue(){using var c=Db.CreateCommand();c.CommandText="SELECT id,path,state FROM scan_queue ORDER BY id";using var r=c.ExecuteReader();var a=new List<QueueItem>();while(r.Read())a.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2)));return a;}
 /// <summary>
 /// Clearing latest_batch together with the old queue means a new import starts with an empty
 /// batch, and the clear cannot happen without the new pending items.
 /// </summary>
 public void NewQueue(IEnumerable<string> paths){using var t=Db.BeginTransaction();using(var c=Db.CreateCommand()){c.Transaction=t;c.CommandText="DELETE FROM scan_queue; DELETE FROM latest_batch";c.ExecuteNonQuery();}foreach(var p in paths){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="INSERT INTO scan_queue(path,state) VALUES($p,'pending')";c.Parameters.AddWithValue("$p",p);c.ExecuteNonQuery();}t.Commit();}
 /// <summary>
 /// An id with no matching row updates nothing and raises no error.
 /// </summary>
 public void FailQueue(long id,string error){using var c=Db.CreateCommand();c.CommandText="UPDATE scan_queue SET state='failed',error=$e WHERE id=$id";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$e",error);c.ExecuteNonQuery();}
 /// <summary>
 /// Throwing here ends the caller's transaction without a commit, so the scan, receipts and audit
 /// lines written before it are discarded too. INSERT OR IGNORE lets a receipt id appear twice in
 /// rows.
 /// </summary>
 void CompleteQueue(long id,List<Receipt>rows,SqliteTransaction t){using(var c=Db.CreateCommand()){c.Transaction=t;c.CommandText="UPDATE scan_queue SET state='done',error='' WHERE id=$id";c.Parameters.AddWithValue("$id",id);if(c.ExecuteNonQuery()!=1)throw new InvalidOperationException("Queue item no longer exists.");}foreach(var r in rows){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="INSERT OR IGNORE INTO latest_batch VALUES($id)";c.Parameters.AddWithValue("$id",r.Id);c.ExecuteNonQuery();}}
 public HashSet<string> LatestBatch(){using var c=Db.CreateCommand();c.CommandText="SELECT id FROM latest_batch";using var r=c.ExecuteReader();var a=new HashSet<string>();while(r.Read())a.Add(r.GetString(0));return a;}
 /// <summary>
 /// Distinct prevents a primary-key failure when the same id is passed twice, which would otherwise
 /// roll back the whole replacement.
 /// </summary>
 public void SetLatestBatch(IEnumerable<string>ids){using var t=Db.BeginTransaction();using(var c=Db.CreateCommand()){c.Transaction=t;c.CommandText="DELETE FROM latest_batch";c.ExecuteNonQuery();}foreach(var id in ids.Distinct()){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="INSERT INTO latest_batch VALUES($id)";c.Parameters.AddWithValue("$id",id);c.ExecuteNonQuery();}t.Commit();}
 static string FormatKey(bool simple)=>simple?"simple":"full";
 public Dictionary<string,string>ExportMarks(bool simple){using var c=Db.CreateCommand();c.CommandText="SELECT id,stamp FROM export_marks WHERE format=$f";c.Parameters.AddWithValue("$f",FormatKey(simple));using var r=c.ExecuteReader();var a=new Dictionary<string,string>();while(r.Read())a[r.GetString(0)]=r.GetString(1);return a;}
 /// <summary>
 /// Every id in one call gets the same stamp. Re-marking in the same format overwrites the earlier
 /// stamp and leaves the other format's mark alone.
 /// </summary>
 public void MarkExported(IEnumerable<string>ids,bool simple,string path){using var t=Db.BeginTransaction();var stamp=DateTimeOffset.Now.ToString("o");foreach(var id in ids.Distinct()){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="INSERT INTO export_marks VALUES($id,$f,$s) ON CONFLICT(id,format) DO UPDATE SET stamp=excluded.stamp";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$f",FormatKey(simple));c.Parameters.AddWithValue("$s",stamp);c.ExecuteNonQuery();}Audit("Exported "+FormatKey(simple)+" snapshot: "+path,t);t.Commit();}
 public bool Seen(string hash){using var c=Db.CreateCommand();c.CommandText="SELECT COUNT(*) FROM scans WHERE hash=$h";c.Parameters.AddWithValue("$h",hash);return Convert.ToInt64(c.ExecuteScalar())>0;}
 /// <summary>
 /// Returns null when the hash is unknown, because the scalar is then not a string.
 /// </summary>
 public string? OriginalForHash(string hash){using var c=Db.CreateCommand();c.CommandText="SELECT original FROM scans WHERE hash=$h";c.Parameters.AddWithValue("$h",hash);return c.ExecuteScalar() as string;}
 /// <summary>
 /// Rows come back ordered by id as text. Each body is the JSON written by Put.
 /// </summary>
 public List<Receipt>All(){using var c=Db.CreateCommand();c.CommandText="SELECT body FROM receipts ORDER BY id";using var r=c.ExecuteReader();var a=new List<Receipt>();while(r.Read())a.Add(System.Text.Json.JsonSerializer.Deserialize<Receipt>(r.GetString(0))!);return a;}
 void Put(Receipt r,SqliteTransaction t){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="INSERT INTO receipts VALUES($id,$body) ON CONFLICT(id) DO UPDATE SET body=excluded.body";c.Parameters.AddWithValue("$id",r.Id);c.Parameters.AddWithValue("$body",System.Text.Json.JsonSerializer.Serialize(r));c.ExecuteNonQuery();}
 void Audit(string msg,SqliteTransaction t){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="INSERT INTO audit VALUES($d,$e)";c.Parameters.AddWithValue("$d",DateTimeOffset.Now.ToString("o"));c.Parameters.AddWithValue("$e",msg);c.ExecuteNonQuery();}
/// <summary>
/// A hash already in scans breaks its primary key, and the exception undoes the whole import,
/// including the queue update. The processed column stores the commit time.
/// </summary>
public void CommitScan(string hash,string original,List<Receipt>rows,long queueId){using var t=Db.BeginTransaction();using(var c=Db.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO scans VALUES($h,$o,$d)";c.Parameters.AddWithValue("$h",hash);c.Parameters.AddWithValue("$o",original);c.Parameters.AddWithValue("$d",DateTimeOffset.Now.ToString("o"));c.ExecuteNonQuery();}foreach(var r in rows)Put(r,t);Audit("Imported "+original+" ("+rows.Count+" records)",t);CompleteQueue(queueId,rows,t);t.Commit();}

/// <summary>
/// No scans row is written here, so these receipts leave no hash behind.
/// </summary>
public void CommitDuplicates(List<Receipt>rows,long queueId){using var t=Db.BeginTransaction();foreach(var r in rows){Put(r,t);Audit("Rejected duplicate file "+r.Id,t);}CompleteQueue(queueId,rows,t);t.Commit();}
 public void Save(Receipt r){using var t=Db.BeginTransaction();Put(r,t);Audit("Saved "+r.Id+" / "+r.Status,t);t.Commit();}
 /// <summary>
 /// Each audit line reads like "reason id / status / ITC n%", one per receipt.
 /// </summary>
 public void SaveBatch(List<Receipt> rows,string reason){using var t=Db.BeginTransaction();foreach(var r in rows){Put(r,t);Audit(reason+" "+r.Id+" / "+r.Status+" / ITC "+r.PostedItcPercent+"%",t);}t.Commit();}
 /// <summary>
 /// The marker event in the audit table makes the migration run only once. Any later call returns 0
 /// without reading receipts.
 /// </summary>
 public int UpgradeAutomaticPosting(){using(var c=Db.CreateCommand()){c.CommandText="SELECT COUNT(*) FROM audit WHERE event=$e";c.Parameters.AddWithValue("$e","v0.4 automatic receipt recording migration");if(Convert.ToInt64(c.ExecuteScalar())>0)return 0;}
 // The backup runs before the transaction opens and only when there is something to change.
 var rows=All().Where(r=>r.Status=="Review" || r.Posted || r.Rejected).ToList();if(rows.Count>0)Backup();using var t=Db.BeginTransaction();
 // Rejected rows and Review rows whose notes mention a possible duplicate become Rejected. Other
 // Review rows are auto-posted, and posted rows get ItcApproved when a credit percentage is
 // suggested. The marker is written even when no rows matched.
 foreach(var r in rows){if(r.Rejected || (r.Status=="Review" && r.Notes.Contains("POSSIBLE DUPLICATE", StringComparison.OrdinalIgnoreCase))){r.Status="Rejected";r.ItcApproved=false;}else if(r.Status=="Review")r.AutoPost();else r.ItcApproved=r.SuggestedItcPercent>0;Put(r,t);Audit("Automatic recording migration: "+r.Id+" / "+r.Status, t);}Audit("v0.4 automatic receipt recording migration", t);t.Commit();return rows.Count;}
 /// <summary>
 /// In whole-scan mode, picking receipt A from scan X also returns B from X. Selected receipts with
 /// an empty Original add nothing in that mode.
 /// </summary>
 public List<Receipt> DeletionTargets(IEnumerable<Receipt> selected,bool wholeScan){var sel=selected.ToList();var all=All();var ids=sel.Select(r=>r.Id).ToHashSet();var originals=sel.Where(r=>r.Original!="").Select(r=>r.Original).ToHashSet();return all.Where(r=>wholeScan?originals.Contains(r.Original):ids.Contains(r.Id)).ToList();}
 /// <summary>
 /// Targets are matched again against current rows, so ids already gone are dropped. When none
 /// remain, no backup is taken and 0 is returned.
 /// </summary>
 public int DeleteBatch(IEnumerable<Receipt> confirmedTargets){var confirmedIds=confirmedTargets.Select(r=>r.Id).ToHashSet();var all=All();var rows=all.Where(r=>confirmedIds.Contains(r.Id)).ToList();if(rows.Count==0)return 0;Backup();
  // Each receipt is also removed from the latest batch and from the export marks for both formats.
  using var t=Db.BeginTransaction();foreach(var r in rows){using(var c=Db.CreateCommand()){c.Transaction=t;c.CommandText="DELETE FROM receipts WHERE id=$id; DELETE FROM latest_batch WHERE id=$id; DELETE FROM export_marks WHERE id=$id";c.Parameters.AddWithValue("$id",r.Id);c.ExecuteNonQuery();Audit("Deleted receipt "+r.Id+" | "+r.Original,t);}}
  // A scan's hash is removed only when no surviving receipt shares its Original. Deleting A and B
  // from X frees X for re-import, while deleting only A keeps it blocked.
  var ids=rows.Select(r=>r.Id).ToHashSet();foreach(var original in rows.Select(r=>r.Original).Where(o=>o!="").Distinct()){bool remains=all.Any(r=>r.Original==original&&!ids.Contains(r.Id));if(!remains){using var c=Db.CreateCommand();c.Transaction=t;c.CommandText="DELETE FROM scans WHERE original=$o";c.Parameters.AddWithValue("$o",original);c.ExecuteNonQuery();Audit("Scan released for re-import: "+original,t);}}
  t.Commit();return rows.Count;}
 /// <summary>
 /// Ordering by rowid descending lists the newest events first.
 /// </summary>
 public List<string[]>AuditRows(){using var c=Db.CreateCommand();c.CommandText="SELECT stamp,event FROM audit ORDER BY rowid DESC";using var r=c.ExecuteReader();var a=new List<string[]>();while(r.Read())a.Add(new[]{r.GetString(0),r.GetString(1)});return a;}
 /// <summary>
 /// The folder name has millisecond precision, so backups made close together do not share a
 /// folder. BackupDatabase copies the open database, including WAL content.
 /// </summary>
 public void Backup(){var d=Path.Combine(Root,"Backups",DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));Directory.CreateDirectory(d);using(var b=new SqliteConnection("Data Source="+Path.Combine(d,"Accounts.db"))){b.Open();Db.BackupDatabase(b);}
 var settings=Path.Combine(Root,"settings.json");if(File.Exists(settings))File.Copy(settings,Path.Combine(d,"settings.json"));
 // Files keep their path relative to the root, so a backup mirrors the live layout.
 foreach(var sub in new[]{"Originals","Receipts"})foreach(var f in Directory.EnumerateFiles(Path.Combine(Root,sub),"*",SearchOption.AllDirectories)){var t=Path.Combine(d,Path.GetRelativePath(Root,f));Directory.CreateDirectory(Path.GetDirectoryName(t)!);File.Copy(f,t);}}
 /// <summary>
 /// Only the connection is released; files on disk are left as they are.
 /// </summary>
 public void Dispose()=>Db.Dispose();
}
