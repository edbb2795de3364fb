/*
 * Stores a language lab's accounts, classrooms and seat layouts, settings, quizzes, quiz and
 * pronunciation scores, class rosters and attendance in one SQLite file. The constructor picks the
 * data folder and builds the connection string. It then creates or migrates the schema and seeds
 * defaults. On a corruption error it moves the damaged file aside and builds a fresh one. Every
 * method opens its own short-lived connection through OpenConnection, which turns on foreign keys
 * and a busy timeout; most writers take the shared _writeLock, and multi-row writes run in a
 * transaction on that connection. Passwords are stored as salted PBKDF2 strings, and VerifySecret
 * still accepts an older SHA-256 format.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Elrator.Core.Models;

namespace Elrator.Core.Data;

/// <summary>
/// No connection stays open between calls; an instance holds only the path, the connection string,
/// the recovery flags and a lock, so calls from different threads each work on their own
/// connection.
/// </summary>
public sealed class ElratorDatabase
{
    /// <summary>
    /// Built once in the constructor from DatabasePath and reused by every OpenConnection call;
    /// ClearAllPools in RecoverFromCorruptDatabase releases pooled connections made from it before
    /// the file is moved.
    /// </summary>
    private readonly string _connectionString;
    public string DatabasePath { get; }

    /// <summary>Bernilai true bila database sempat rusak dan otomatis dibuat ulang.</summary>
    public bool WasRecoveredFromCorruption { get; private set; }
    /// <summary>
    /// Set only when recovery managed to move the damaged file; it stays null when the move failed
    /// and the file was deleted instead, even though WasRecoveredFromCorruption is then still true.
    /// </summary>
    public string CorruptBackupPath { get; private set; }
    /// <summary>
    /// Serializes writers within this instance. Monitor locks are reentrant on one thread, and
    /// InitializeSchema relies on this when it calls CreateOrUpdateUser and SetSetting while
    /// already holding the lock. Other instances and processes are kept apart only by SQLite's own
    /// locking and the busy timeout.
    /// </summary>
    private readonly object _writeLock = new();

    /// <summary>
    /// Resolves the data folder, then builds the schema and runs a quick integrity check. A
    /// corruption error from either step triggers one recovery and a second schema build. An error
    /// from that second build, or any error that is not a corruption error, reaches the caller.
    /// </summary>
    public ElratorDatabase(string customDbPath = null)
    {
        // The shared program-data folder is tried first. The folder is created even when
        // customDbPath is supplied, since that argument is read only afterwards.
        string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrator");
        try { Directory.CreateDirectory(folder); }
        catch
        {
            // Fallback ke folder per-user bila ProgramData tidak dapat ditulis (mis. tanpa hak admin & instalasi per-user).
            folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elrator");
            // A failure here is not caught, so the constructor throws if neither folder can be
            // created.
            Directory.CreateDirectory(folder);
        }
        // A custom path is used as given, and its own folder is not created here.
        DatabasePath = customDbPath ?? Path.Combine(folder, "elrator_v5.db");

        // DefaultTimeout is in seconds and applies to command execution; OpenConnection also sets
        // busy_timeout to 15000 ms, so both wait up to 15 seconds on a locked file.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            DefaultTimeout = 15
        }.ToString();
        try
        {
            InitializeSchema();
            // The integrity check runs only on the first attempt; after recovery the fresh file is
            // not checked again.
            VerifyIntegrityQuickCheck();
        }
        catch (SqliteException ex) when (IsCorruptionException(ex))
        {
            RecoverFromCorruptDatabase();
            // This second build runs on a new empty file and seeds it like a first start; an
            // exception from it leaves the constructor.
            InitializeSchema();
        }
    }

    /// <summary>
    /// Treats SQLite codes 11 and 26 as corruption, then falls back to words in the message, so a
    /// corruption reported under another code is still recovered. Example: the exception thrown by
    /// VerifyIntegrityQuickCheck carries code 11 and matches on the first test.
    /// </summary>
    private static bool IsCorruptionException(SqliteException ex)
    {
        int code = ex.SqliteErrorCode;
        if (code == 11 /* SQLITE_CORRUPT */ || code == 26 /* SQLITE_NOTADB */) return true;
        string msg = ex.Message ?? "";
        return msg.Contains("not a database", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("malformed", StringComparison.OrdinalIgnoreCase)
               || msg.Contains("corrupt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// quick_check returns "ok" on a sound file. ExecuteScalar reads only the first row, and any
    /// other value, including null, is turned into a code-11 exception so the constructor's
    /// corruption filter catches it.
    /// </summary>
    private void VerifyIntegrityQuickCheck()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA quick_check;";
        string result = cmd.ExecuteScalar()?.ToString();
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new SqliteException("SQLite quick_check failed: " + result, 11);
    }

    /// <summary>
    /// Moves the database aside under a timestamped name and removes its WAL and shared-memory side
    /// files, so the next InitializeSchema starts an empty database. Example: a file named
    /// elrator_v5.db becomes elrator_v5.db.corrupt_ followed by a yyyyMMdd_HHmmss stamp and .bak,
    /// in the same folder.
    /// </summary>
    private void RecoverFromCorruptDatabase()
    {
        // Pooled connections can still hold the file open, which would make the move below fail.
        SqliteConnection.ClearAllPools();
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string backup = DatabasePath + ".corrupt_" + stamp + ".bak";
        try
        {
            if (File.Exists(DatabasePath)) File.Move(DatabasePath, backup, overwrite: true);
            // The side files belong to the moved database; a failure to delete them is ignored so
            // recovery continues.
            if (File.Exists(DatabasePath + "-wal")) { try { File.Delete(DatabasePath + "-wal"); } catch { } }
            if (File.Exists(DatabasePath + "-shm")) { try { File.Delete(DatabasePath + "-shm"); } catch { } }
            CorruptBackupPath = backup;
            WasRecoveredFromCorruption = true;
        }
        catch
        {
            // When the move fails, the file is deleted instead and the flag is still set while
            // CorruptBackupPath stays unset. If the delete also fails, the following
            // InitializeSchema reopens the same file.
            try { if (File.Exists(DatabasePath)) File.Delete(DatabasePath); } catch { }
            WasRecoveredFromCorruption = true;
        }
    }

    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var prag = conn.CreateCommand();
        prag.CommandText = "PRAGMA busy_timeout=15000; PRAGMA foreign_keys=ON;";
        prag.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Under _writeLock, it switches the file to WAL, creates missing tables and adds columns that
    /// older files lack. It then backfills empty class names and seeds users, a classroom, the
    /// unlock setting and a sample quiz when their tables are empty. Every step can run again
    /// without harm, so this runs on each construction and once more after recovery.
    /// </summary>
    private void InitializeSchema()
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();

            using (var walCmd = conn.CreateCommand())
            {
                // journal_mode=WAL is stored in the database file and persists; synchronous is a
                // per-connection setting and here affects only this schema connection.
                walCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
                walCmd.ExecuteNonQuery();
            }

            using var cmd = conn.CreateCommand();
            // Every statement uses IF NOT EXISTS, so an existing table keeps its old columns; new
            // columns for older files come from the EnsureColumnExists calls below, not from these
            // definitions.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Users (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Username TEXT NOT NULL UNIQUE,
    PasswordHash TEXT NOT NULL,
    DisplayName TEXT NOT NULL,
    Role TEXT NOT NULL DEFAULT 'Teacher'
);

CREATE TABLE IF NOT EXISTS Classes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE,
    SeatCount INTEGER NOT NULL DEFAULT 36
);

CREATE TABLE IF NOT EXISTS Seats (
    ClassName TEXT NOT NULL,
    SeatNumber INTEGER NOT NULL,
    PosX REAL NOT NULL,
    PosY REAL NOT NULL,
    GroupId INTEGER NOT NULL DEFAULT 1,
    MacAddress TEXT NOT NULL DEFAULT '',
    LastStudentId TEXT NOT NULL DEFAULT '',
    LastStudentName TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (ClassName, SeatNumber)
);

CREATE TABLE IF NOT EXISTS AppSettings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Quizzes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT NOT NULL,
    Topic TEXT NOT NULL,
    DurationMinutes INTEGER NOT NULL DEFAULT 30,
    PassPercentage REAL NOT NULL DEFAULT 70.0,
    Notes TEXT NOT NULL DEFAULT '',
    CreatedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS QuizQuestions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    QuizId INTEGER NOT NULL,
    OrderNumber INTEGER NOT NULL,
    QuestionText TEXT NOT NULL,
    IsTrueFalse INTEGER NOT NULL DEFAULT 0,
    OptionA TEXT NOT NULL DEFAULT '',
    OptionB TEXT NOT NULL DEFAULT '',
    OptionC TEXT NOT NULL DEFAULT '',
    OptionD TEXT NOT NULL DEFAULT '',
    OptionE TEXT NOT NULL DEFAULT '',
    CorrectOption TEXT NOT NULL DEFAULT 'A',
    CorrectMarks REAL NOT NULL DEFAULT 10.0,
    NegativeMarks REAL NOT NULL DEFAULT 0.0,
    AudioFilePath TEXT,
    ImageFilePath TEXT,
    FOREIGN KEY(QuizId) REFERENCES Quizzes(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS QuizResults (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    QuizId INTEGER NOT NULL,
    QuizTitle TEXT NOT NULL,
    ClassName TEXT NOT NULL DEFAULT '',
    SeatNumber INTEGER NOT NULL,
    StudentId TEXT NOT NULL,
    StudentName TEXT NOT NULL,
    CorrectCount INTEGER NOT NULL,
    WrongCount INTEGER NOT NULL,
    Score REAL NOT NULL,
    MaxScore REAL NOT NULL,
    Percentage REAL NOT NULL,
    Passed INTEGER NOT NULL,
    SubmittedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PronunciationResults (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ClassName TEXT NOT NULL DEFAULT '',
    SeatNumber INTEGER NOT NULL,
    StudentName TEXT NOT NULL,
    Language TEXT NOT NULL,
    EngineMode TEXT NOT NULL,
    OverallScore INTEGER NOT NULL,
    AccuracyScore INTEGER NOT NULL,
    FluencyScore INTEGER NOT NULL,
    WordsPerMinute INTEGER NOT NULL,
    TargetText TEXT NOT NULL,
    HeardText TEXT NOT NULL,
    Feedback TEXT NOT NULL,
    EvaluatedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS ClassRoster (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ClassName TEXT NOT NULL,
    StudentId TEXT NOT NULL DEFAULT '',
    StudentName TEXT NOT NULL,
    PreferredSeat INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS AttendanceRecords (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SessionDate TEXT NOT NULL,
    ClassName TEXT NOT NULL,
    StudentId TEXT NOT NULL DEFAULT '',
    StudentName TEXT NOT NULL,
    SeatNumber INTEGER NOT NULL DEFAULT 0,
    Status TEXT NOT NULL DEFAULT 'Hadir',
    CheckInAt TEXT NOT NULL,
    Notes TEXT NOT NULL DEFAULT ''
);";
            cmd.ExecuteNonQuery();

            // Tambahkan kolom DefaultSubject pada tabel Users bila belum ada (migrasi aman, data lama tetap utuh).
            EnsureColumnExists(conn, "Users", "DefaultSubject", "TEXT NOT NULL DEFAULT 'Bahasa Inggris'");
            // Tambahkan kolom kelas, mapel, dan nama guru ke tabel rekap bila belum ada.
            EnsureColumnExists(conn, "QuizResults", "ClassName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "QuizResults", "Subject", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "QuizResults", "TeacherName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "PronunciationResults", "ClassName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "PronunciationResults", "Subject", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "PronunciationResults", "TeacherName", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "AttendanceRecords", "Subject", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "AttendanceRecords", "TeacherName", "TEXT NOT NULL DEFAULT ''");
            using (var fixCmd = conn.CreateCommand())
            {
                // Rows saved before the ClassName column existed received '' from its default.
                // They are assigned to the first class by Id, or to the literal name that
                // EnsureClassroom seeds further down, because the Classes check runs after this
                // backfill.
                fixCmd.CommandText = @"
UPDATE QuizResults SET ClassName = COALESCE((SELECT Name FROM Classes ORDER BY Id LIMIT 1), 'Lab Bahasa Utama') WHERE ClassName = '';
UPDATE PronunciationResults SET ClassName = COALESCE((SELECT Name FROM Classes ORDER BY Id LIMIT 1), 'Lab Bahasa Utama') WHERE ClassName = '';";
                fixCmd.ExecuteNonQuery();
            }

            using var userCheck = conn.CreateCommand();
            userCheck.CommandText = "SELECT COUNT(*) FROM Users;";
            long userCount = Convert.ToInt64(userCheck.ExecuteScalar());
            // Defaults are seeded only into an empty Users table; CreateOrUpdateUser takes
            // _writeLock again on this thread and opens its own connection while this one is still
            // open.
            if (userCount == 0)
            {
                CreateOrUpdateUser("admin", "admin123", "Administrator Lab", "Admin", "Bahasa Inggris");
                CreateOrUpdateUser("guru", "guru123", "Guru Bahasa", "Teacher", "Bahasa Inggris");
            }

            using var classCheck = conn.CreateCommand();
            classCheck.CommandText = "SELECT COUNT(*) FROM Classes;";
            // EnsureClassroom also lays out 36 Seats rows, in its own transaction on a second
            // connection.
            if (Convert.ToInt32(classCheck.ExecuteScalar()) == 0)
            {
                EnsureClassroom("Lab Bahasa Utama", 36);
            }

            // An empty stored value counts as missing, so a blank unlock password is reset to the
            // default on every start.
            if (string.IsNullOrEmpty(GetSetting("UnlockPassword", "")))
            {
                SetSetting("UnlockPassword", "1234");
            }

            using var quizCheck = conn.CreateCommand();
            quizCheck.CommandText = "SELECT COUNT(*) FROM Quizzes;";
            // The sample is seeded only into an empty Quizzes table, so deleting every quiz brings
            // it back on the next start.
            if (Convert.ToInt32(quizCheck.ExecuteScalar()) == 0)
            {
                SeedSampleQuiz();
            }
        }
    }

    private static void EnsureColumnExists(SqliteConnection conn, string tableName, string columnName, string columnDef)
    {
        using var check = conn.CreateCommand();
        check.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase)) return;
        }
        using var add = conn.CreateCommand();
        add.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDef};";
        add.ExecuteNonQuery();
    }

    /// <summary>PBKDF2-SHA256 dengan salt acak per akun, disimpan sebagai "pbkdf2$salt$hash".</summary>
    public static string HashSecret(string input)
    {
        // A new 16-byte salt is drawn on every call, so hashing one password twice gives two
        // different strings. The result is "pbkdf2$", 32 hex salt characters, "$" and 64 hex hash
        // characters: 104 characters in all.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return $"pbkdf2${Convert.ToHexString(salt)}${Convert.ToHexString(Pbkdf2(input, salt))}";
    }

    /// <summary>
    /// 100,000 SHA-256 iterations and a 32-byte output. Neither value is stored in the hash string,
    /// so changing either makes every saved pbkdf2 hash fail in VerifySecret.
    /// </summary>
    private static byte[] Pbkdf2(string input, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(input, salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Cocokkan password dengan hash tersimpan; hash lama (SHA-256 bersalt tetap) tetap terbaca.</summary>
    public static bool VerifySecret(string storedHash, string input)
    {
        // The current format splits into 3 parts. A legacy value is plain hex with no '$', so it
        // yields one part and takes the SHA-256 branch, which hashes "ELRATOR_SALT_V5:" plus the
        // input and compares the hex ignoring case. The first part is not checked. A three-part
        // value with bad hex makes Convert.FromHexString throw.
        var parts = storedHash.Split('$');
        if (parts.Length != 3)
            return string.Equals(storedHash, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ELRATOR_SALT_V5:" + input))), StringComparison.OrdinalIgnoreCase);
        // FixedTimeEquals compares the full derived bytes without stopping at the first
        // difference.
        return CryptographicOperations.FixedTimeEquals(Pbkdf2(input, Convert.FromHexString(parts[1])), Convert.FromHexString(parts[2]));
    }

    /// <summary>
    /// The result tuple is dropped, so a blank username or a refused last-Admin demotion leaves the
    /// table unchanged with no signal to the caller.
    /// </summary>
    public void CreateOrUpdateUser(string username, string plainPassword, string displayName, string role = "Teacher", string defaultSubject = "Bahasa Inggris")
        => CreateOrUpdateUserChecked(username, plainPassword, displayName, role, defaultSubject);

    /// <summary>Variasi dengan proteksi: gagal bila mencoba menurunkan peran Admin terakhir (minimal harus selalu ada 1 Admin).</summary>
    public (bool ok, string error) CreateOrUpdateUserChecked(string username, string plainPassword, string displayName, string role = "Teacher", string defaultSubject = "Bahasa Inggris")
    {
        // The role lookup, the admin count and the write share one lock, so no other writer in
        // this instance can change roles between the check and the write.
        lock (_writeLock)
        {
            // Usernames are stored trimmed and lower-cased, and every lookup in this class
            // normalizes the same way, so " Admin " and "admin" name one account.
            string user = (username ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(user)) return (false, "Username kosong.");
            string display = string.IsNullOrWhiteSpace(displayName) ? user : displayName.Trim();
            // Any role other than a case-insensitive "Admin" is stored as "Teacher".
            string r = string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase) ? "Admin" : "Teacher";
            string subject = string.IsNullOrWhiteSpace(defaultSubject) ? "Bahasa Inggris" : defaultSubject.Trim();

            using var conn = OpenConnection();

            // Cek peran saat ini (bila akun sudah ada) SEBELUM update.
            bool exists = false;
            string currentRole = "";
            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT Role FROM Users WHERE Username = $u;";
                q.Parameters.AddWithValue("$u", user);
                object o = q.ExecuteScalar();
                if (o != null && o != DBNull.Value) { exists = true; currentRole = o.ToString() ?? ""; }
            }

            // Only the demotion of an existing Admin is checked. Example: with one Admin row,
            // changing it to Teacher counts 1 and is refused; with two Admin rows the count is 2
            // and the change goes through.
            if (exists && currentRole.Equals("Admin", StringComparison.OrdinalIgnoreCase) && !r.Equals("Admin", StringComparison.OrdinalIgnoreCase))
            {
                using var cnt = conn.CreateCommand();
                cnt.CommandText = "SELECT COUNT(*) FROM Users WHERE LOWER(Role)='admin';";
                long adminCount = Convert.ToInt64(cnt.ExecuteScalar());
                if (adminCount <= 1)
                    return (false, "Minimal harus ada 1 akun Admin aktif di sistem — role Admin terakhir tidak dapat diturunkan.");
            }

            using var cmd = conn.CreateCommand();
            // An existing account with a blank password keeps its stored hash. A new account with
            // a blank password gets the hash of "guru123" in the branch below.
            if (exists && string.IsNullOrWhiteSpace(plainPassword))
            {
                // Update profil tanpa mengubah/menghapus password lama.
                cmd.CommandText = "UPDATE Users SET DisplayName=$d, Role=$r, DefaultSubject=$s WHERE Username=$u;";
            }
            else
            {
                // Upsert on the unique Username: inserts a new account, or overwrites the hash,
                // display name, role and subject of an existing one.
                cmd.CommandText = @"
INSERT INTO Users (Username, PasswordHash, DisplayName, Role, DefaultSubject)
VALUES ($u, $p, $d, $r, $s)
ON CONFLICT(Username) DO UPDATE SET PasswordHash=$p, DisplayName=$d, Role=$r, DefaultSubject=$s;";
                cmd.Parameters.AddWithValue("$p", HashSecret(string.IsNullOrWhiteSpace(plainPassword) ? "guru123" : plainPassword));
            }
            cmd.Parameters.AddWithValue("$u", user);
            cmd.Parameters.AddWithValue("$d", display);
            cmd.Parameters.AddWithValue("$r", r);
            cmd.Parameters.AddWithValue("$s", subject);
            cmd.ExecuteNonQuery();
            return (true, null);
        }
    }

    /// <summary>
    /// Lists Admins first, then the rest by display name ignoring case. A blank stored subject
    /// reads as "Bahasa Inggris", and no password hashes are loaded.
    /// </summary>
    public List<TeacherAccount> GetAllUsers()
    {
        var list = new List<TeacherAccount>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Username, DisplayName, Role, DefaultSubject
FROM Users
ORDER BY CASE WHEN Role='Admin' THEN 0 ELSE 1 END, DisplayName COLLATE NOCASE;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new TeacherAccount
            {
                Id = reader.GetInt32(0),
                Username = reader.GetString(1),
                DisplayName = reader.GetString(2),
                Role = reader.GetString(3),
                DefaultSubject = reader.IsDBNull(4) || string.IsNullOrWhiteSpace(reader.GetString(4)) ? "Bahasa Inggris" : reader.GetString(4)
            });
        }
        return list;
    }

    /// <summary>
    /// Refuses a blank name, an unknown account and the last remaining Admin; deleting a Teacher
    /// needs no count.
    /// </summary>
    public (bool ok, string error) DeleteUser(string username)
    {
        string user = (username ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(user)) return (false, "Username kosong.");
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            string currentRole = "";
            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT Role FROM Users WHERE Username = $u;";
                q.Parameters.AddWithValue("$u", user);
                object o = q.ExecuteScalar();
                if (o == null || o == DBNull.Value) return (false, "Akun tidak ditemukan.");
                currentRole = o.ToString() ?? "";
            }

            // Example: with exactly one Admin row the count is 1 and the deletion is refused.
            if (currentRole.Equals("Admin", StringComparison.OrdinalIgnoreCase))
            {
                using var cnt = conn.CreateCommand();
                cnt.CommandText = "SELECT COUNT(*) FROM Users WHERE LOWER(Role)='admin';";
                long adminCount = Convert.ToInt64(cnt.ExecuteScalar());
                if (adminCount <= 1) return (false, "Minimal harus ada 1 akun Admin aktif di sistem.");
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Users WHERE Username = $u;";
            cmd.Parameters.AddWithValue("$u", user);
            cmd.ExecuteNonQuery();
            return (true, null);
        }
    }

    /// <summary>
    /// The length rule is checked first, so a new password shorter than 4 characters fails without
    /// any database read. A null username fails ValidateLogin, so the Trim below runs only on a
    /// non-null name. The old-password check runs outside _writeLock.
    /// </summary>
    public (bool ok, string error) ChangeUserPassword(string username, string oldPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 4)
            return (false, "Password baru minimal 4 karakter.");
        var (okValid, _, _) = ValidateLogin(username, oldPassword);
        if (!okValid) return (false, "Password lama tidak sesuai.");

        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Users SET PasswordHash = $p WHERE Username = $u;";
            cmd.Parameters.AddWithValue("$p", HashSecret(newPassword));
            cmd.Parameters.AddWithValue("$u", username.Trim().ToLowerInvariant());
            cmd.ExecuteNonQuery();
            return (true, null);
        }
    }

    /// <summary>
    /// Thin wrapper over ValidateLoginFull; on failure both strings are empty, not null.
    /// </summary>
    public (bool Success, string DisplayName, string Role) ValidateLogin(string username, string plainPassword)
    {
        var (ok, acc) = ValidateLoginFull(username, plainPassword);
        if (!ok || acc == null) return (false, "", "");
        return (true, acc.DisplayName, acc.Role);
    }

    /// <summary>
    /// Reads the row for the normalized username and verifies the password against its stored hash.
    /// An unknown user and a wrong password both give (false, null), so callers cannot tell them
    /// apart. A null password is checked as an empty string.
    /// </summary>
    public (bool Success, TeacherAccount Account) ValidateLoginFull(string username, string plainPassword)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Username, DisplayName, Role, DefaultSubject, PasswordHash FROM Users WHERE Username = $u;";
        cmd.Parameters.AddWithValue("$u", (username ?? "").Trim().ToLowerInvariant());
        using var reader = cmd.ExecuteReader();
        if (reader.Read())
        {
            // Column 5 holds the hash. VerifySecret accepts both formats, and a legacy hash is not
            // rewritten when the login succeeds.
            string hash = reader.GetString(5);
            if (VerifySecret(hash, plainPassword ?? ""))
            {
                return (true, new TeacherAccount
                {
                    Id = reader.GetInt32(0),
                    Username = reader.GetString(1),
                    DisplayName = reader.GetString(2),
                    Role = reader.GetString(3),
                    DefaultSubject = reader.IsDBNull(4) || string.IsNullOrWhiteSpace(reader.GetString(4)) ? "Bahasa Inggris" : reader.GetString(4)
                });
            }
        }
        return (false, null);
    }

    /// <summary>
    /// Starts from eight built-in subjects in fixed order. Each distinct non-empty subject stored
    /// for users, attendance, quiz and pronunciation results is then appended, unless it is already
    /// present ignoring case. activeSubject goes first only if it is new. Example: "bahasa inggris"
    /// from the database is dropped as a duplicate, and an active subject already in the list keeps
    /// its position.
    /// </summary>
    public List<string> GetSubjects(string activeSubject = null)
    {
        var list = new List<string>
        {
            "Bahasa Inggris", "Bahasa Arab", "Bahasa Indonesia", "Bahasa Jepang",
            "Bahasa Mandarin", "Bahasa Jerman", "Bahasa Prancis", "Komputer / TIK"
        };
        var seen = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // UNION removes exact duplicates inside SQLite; the HashSet then removes case variants and
        // trimmed variants across the built-ins and these rows.
        cmd.CommandText = @"
SELECT DISTINCT DefaultSubject FROM Users WHERE DefaultSubject <> ''
UNION SELECT DISTINCT Subject FROM AttendanceRecords WHERE Subject <> ''
UNION SELECT DISTINCT Subject FROM QuizResults WHERE Subject <> ''
UNION SELECT DISTINCT Subject FROM PronunciationResults WHERE Subject <> '';";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string subject = reader.GetString(0).Trim();
            if (!string.IsNullOrEmpty(subject) && seen.Add(subject)) list.Add(subject);
        }
        if (!string.IsNullOrWhiteSpace(activeSubject))
        {
            string subject = activeSubject.Trim();
            if (seen.Add(subject)) list.Insert(0, subject);
        }
        return list;
    }

    /// <summary>
    /// In one transaction, upserts the class with the given seat count and inserts any missing
    /// seats 1..seatCount on a six-column grid. INSERT OR IGNORE keeps the positions and metadata
    /// of existing seats. Seats above a smaller new count stay in the table. This method does not
    /// take _writeLock.
    /// </summary>
    public void EnsureClassroom(string className, int seatCount)
    {
        using var conn = OpenConnection();

        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO Classes (Name, SeatCount) VALUES ($n, $c)
ON CONFLICT(Name) DO UPDATE SET SeatCount=$c;";
            cmd.Parameters.AddWithValue("$n", className);
            cmd.Parameters.AddWithValue("$c", seatCount);
            cmd.ExecuteNonQuery();
        }

        for (int i = 1; i <= seatCount; i++)
        {
            int index = i - 1;
            // Example for seat 8: index 7 gives column 1 and row 1, so x = 24 + 192 = 216 and y =
            // 24 + 128 = 152, and the group is (7 / 4 % 10) + 1 = 2. Seat 41 gives (40 / 4 % 10) +
            // 1 = 1 again.
            int col = index % 6;
            int row = index / 6;
            double x = 24 + (col * 192);
            double y = 24 + (row * 128);
            int group = ((i - 1) / 4 % 10) + 1; // Groups of 4 seats, cycling through 10 groups

            using var cmdSeat = conn.CreateCommand();
            cmdSeat.Transaction = tx;
            cmdSeat.CommandText = @"
INSERT OR IGNORE INTO Seats (ClassName, SeatNumber, PosX, PosY, GroupId)
VALUES ($cn, $sn, $x, $y, $g);";
            cmdSeat.Parameters.AddWithValue("$cn", className);
            cmdSeat.Parameters.AddWithValue("$sn", i);
            cmdSeat.Parameters.AddWithValue("$x", x);
            cmdSeat.Parameters.AddWithValue("$y", y);
            cmdSeat.Parameters.AddWithValue("$g", group);
            cmdSeat.ExecuteNonQuery();
        }
        // Without this commit the transaction is rolled back on dispose, so an exception mid-loop
        // keeps both the class change and any new seats out of the database.
        tx.Commit();
    }

    /// <summary>
    /// Class names in creation order, by ascending Id.
    /// </summary>
    public List<string> GetClassNames()
    {
        var list = new List<string>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Name FROM Classes ORDER BY Id;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(reader.GetString(0));
        return list;
    }

    /// <summary>
    /// Seats numbered above maxLicensedSeats are left out. Example: a class with 36 stored seats
    /// and a limit of 20 returns seats 1 to 20. Missing seats are not created here, and the student
    /// fields are the last values saved on each seat.
    /// </summary>
    public List<StudentSessionInfo> LoadSeats(string className, int maxLicensedSeats)
    {
        var list = new List<StudentSessionInfo>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT SeatNumber, PosX, PosY, GroupId, MacAddress, LastStudentId, LastStudentName
FROM Seats WHERE ClassName = $cn AND SeatNumber <= $max ORDER BY SeatNumber;";
        cmd.Parameters.AddWithValue("$cn", className);
        cmd.Parameters.AddWithValue("$max", maxLicensedSeats);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new StudentSessionInfo
            {
                ClassName = className,
                SeatNumber = reader.GetInt32(0),
                PosX = reader.GetDouble(1),
                PosY = reader.GetDouble(2),
                GroupId = reader.GetInt32(3),
                MacAddress = reader.GetString(4),
                StudentId = reader.GetString(5),
                StudentName = reader.GetString(6)
            });
        }
        return list;
    }

    /// <summary>
    /// Updates only the row matching className and seat.SeatNumber; if no row matches, nothing is
    /// written and no seat is inserted. Null MAC and student fields are stored as empty strings to
    /// satisfy the NOT NULL columns.
    /// </summary>
    public void UpdateSeatLayoutAndMeta(string className, StudentSessionInfo seat)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE Seats
SET PosX=$x, PosY=$y, GroupId=$g, MacAddress=$m, LastStudentId=$sid, LastStudentName=$sn
WHERE ClassName=$cn AND SeatNumber=$num;";
            cmd.Parameters.AddWithValue("$x", seat.PosX);
            cmd.Parameters.AddWithValue("$y", seat.PosY);
            cmd.Parameters.AddWithValue("$g", seat.GroupId);
            cmd.Parameters.AddWithValue("$m", seat.MacAddress ?? "");
            cmd.Parameters.AddWithValue("$sid", seat.StudentId ?? "");
            cmd.Parameters.AddWithValue("$sn", seat.StudentName ?? "");
            cmd.Parameters.AddWithValue("$cn", className);
            cmd.Parameters.AddWithValue("$num", seat.SeatNumber);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A missing key, or a stored value that is not text, returns defaultValue; a stored empty
    /// string is returned as it is.
    /// </summary>
    public string GetSetting(string key, string defaultValue = "")
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key=$k;";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string ?? defaultValue;
    }

    /// <summary>
    /// Upsert on the primary key, so saving the same key twice leaves one row holding the latest
    /// value.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO AppSettings (Key, Value) VALUES ($k, $v)
ON CONFLICT(Key) DO UPDATE SET Value=$v;";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Four questions at 25 marks each, 100 in total. The last is a true/false item whose two
    /// answers sit in options A and B. The package has no Id, so SaveQuizPackage inserts it as a
    /// new quiz.
    /// </summary>
    private void SeedSampleQuiz()
    {
        var q = new QuizPackage
        {
            Title = "Evaluasi Lab Bahasa - Arabic & English Comprehension",
            Topic = "Maharah Istima' & Listening",
            DurationMinutes = 15,
            PassPercentage = 70.0,
            Notes = "Pilih jawaban yang paling tepat pada setiap soal.",
            Questions = new List<QuizQuestionItem>
            {
                new QuizQuestionItem { OrderNumber = 1, QuestionText = "Apa arti ungkapan 'صباح الخير' (Shabahul Khair) dalam percakapan bahasa Arab?",
                                       OptionA = "Selamat Pagi", OptionB = "Selamat Sore", OptionC = "Selamat Malam", OptionD = "Sampai Jumpa", OptionE = "Terima Kasih",
                                       CorrectOption = "A", CorrectMarks = 25 },
                new QuizQuestionItem { OrderNumber = 2, QuestionText = "Jawaban yang tepat ketika seseorang menyapa dengan 'كيف حالك؟' (Kaifa haluka?) adalah...",
                                       OptionA = "عفواً (Afwan)", OptionB = "بخير والحمد لله (Bikhair walhamdulillah)", OptionC = "إلى اللقاء (Ilal liqa')", OptionD = "مع السلامة (Ma'as salamah)", OptionE = "أهلاً بك (Ahlan bik)",
                                       CorrectOption = "B", CorrectMarks = 25 },
                new QuizQuestionItem { OrderNumber = 3, QuestionText = "Choose the best response: 'Could you please repeat that sentence more slowly?'",
                                       OptionA = "Yes, I went there yesterday.", OptionB = "No, I don't like coffee.", OptionC = "Sure, listen carefully to the pronunciation.", OptionD = "It costs twenty dollars.", OptionE = "At seven o'clock.",
                                       CorrectOption = "C", CorrectMarks = 25 },
                new QuizQuestionItem { OrderNumber = 4, QuestionText = "Dalam laboratorium bahasa, fitur perekam suara mandiri (Drill Recorder) digunakan untuk melatih kemahiran berbicara (Speaking / Maharah Kalam).",
                                       IsTrueFalse = true, OptionA = "Benar (True)", OptionB = "Salah (False)",
                                       CorrectOption = "A", CorrectMarks = 25 }
            }
        };
        SaveQuizPackage(q);
    }

    /// <summary>
    /// Inserts a new quiz when pkg.Id is zero or less. Otherwise it updates that row and replaces
    /// all of its questions. Both paths run in one transaction and then write the resulting Id back
    /// to pkg. Questions are renumbered 1, 2, 3 in list order, ignoring their own OrderNumber, and
    /// get new row Ids on every save. This method does not take _writeLock.
    /// </summary>
    public int SaveQuizPackage(QuizPackage pkg)
    {
        using var conn = OpenConnection();

        using var tx = conn.BeginTransaction();
        int quizId = pkg.Id;
        if (quizId <= 0)
        {
            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = @"
INSERT INTO Quizzes (Title, Topic, DurationMinutes, PassPercentage, Notes, CreatedAt)
VALUES ($t, $top, $dur, $pass, $notes, $ca);
SELECT last_insert_rowid();";
            insert.Parameters.AddWithValue("$t", pkg.Title);
            insert.Parameters.AddWithValue("$top", pkg.Topic);
            insert.Parameters.AddWithValue("$dur", pkg.DurationMinutes);
            insert.Parameters.AddWithValue("$pass", pkg.PassPercentage);
            insert.Parameters.AddWithValue("$notes", pkg.Notes ?? "");
            // CreatedAt is local time as text and is set only on insert, never on update.
            insert.Parameters.AddWithValue("$ca", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            quizId = Convert.ToInt32(insert.ExecuteScalar());
        }
        else
        {
            // If no quiz has this Id, the update changes nothing and the question inserts then
            // violate the foreign key that OpenConnection enforces. The exception skips the
            // commit, so the transaction is rolled back on dispose.
            using var upd = conn.CreateCommand();
            upd.Transaction = tx;
            upd.CommandText = "UPDATE Quizzes SET Title=$t, Topic=$top, DurationMinutes=$dur, PassPercentage=$pass, Notes=$notes WHERE Id=$id;";
            upd.Parameters.AddWithValue("$t", pkg.Title);
            upd.Parameters.AddWithValue("$top", pkg.Topic);
            upd.Parameters.AddWithValue("$dur", pkg.DurationMinutes);
            upd.Parameters.AddWithValue("$pass", pkg.PassPercentage);
            upd.Parameters.AddWithValue("$notes", pkg.Notes ?? "");
            upd.Parameters.AddWithValue("$id", quizId);
            upd.ExecuteNonQuery();

            // The old questions are removed first so the stored set matches pkg.Questions exactly
            // after the reinsert.
            using var delChild = conn.CreateCommand();
            delChild.Transaction = tx;
            delChild.CommandText = "DELETE FROM QuizQuestions WHERE QuizId=$id;";
            delChild.Parameters.AddWithValue("$id", quizId);
            delChild.ExecuteNonQuery();
        }

        int order = 1;
        foreach (var que in pkg.Questions)
        {
            using var insQ = conn.CreateCommand();
            insQ.Transaction = tx;
            insQ.CommandText = @"
INSERT INTO QuizQuestions (QuizId, OrderNumber, QuestionText, IsTrueFalse, OptionA, OptionB, OptionC, OptionD, OptionE, CorrectOption, CorrectMarks, NegativeMarks, AudioFilePath, ImageFilePath)
VALUES ($qid, $ord, $qt, $tf, $a, $b, $c, $d, $e, $co, $cm, $nm, $aud, $img);";
            insQ.Parameters.AddWithValue("$qid", quizId);
            insQ.Parameters.AddWithValue("$ord", order++);
            insQ.Parameters.AddWithValue("$qt", que.QuestionText);
            insQ.Parameters.AddWithValue("$tf", que.IsTrueFalse ? 1 : 0);
            insQ.Parameters.AddWithValue("$a", que.OptionA ?? "");
            insQ.Parameters.AddWithValue("$b", que.OptionB ?? "");
            insQ.Parameters.AddWithValue("$c", que.OptionC ?? "");
            insQ.Parameters.AddWithValue("$d", que.OptionD ?? "");
            insQ.Parameters.AddWithValue("$e", que.OptionE ?? "");
            insQ.Parameters.AddWithValue("$co", que.CorrectOption ?? "A");
            insQ.Parameters.AddWithValue("$cm", que.CorrectMarks);
            insQ.Parameters.AddWithValue("$nm", que.NegativeMarks);
            // Null media values are stored as SQL NULL, which the IsDBNull checks in GetQuizzes
            // expect; the FileName properties hold whatever path string the caller set.
            insQ.Parameters.AddWithValue("$aud", (object?)que.AudioFileName ?? DBNull.Value);
            insQ.Parameters.AddWithValue("$img", (object?)que.ImageFileName ?? DBNull.Value);
            insQ.ExecuteNonQuery();
        }
        tx.Commit();
        pkg.Id = quizId;
        return quizId;
    }

    /// <summary>
    /// An Id of zero or less is ignored. Questions are deleted before the quiz inside one
    /// transaction. Saved QuizResults have no foreign key to Quizzes, so they stay. This method
    /// does not take _writeLock.
    /// </summary>
    public void DeleteQuizPackage(int quizId)
    {
        if (quizId <= 0) return;
        using var conn = OpenConnection();

        using var tx = conn.BeginTransaction();
        using (var cmd1 = conn.CreateCommand())
        {
            cmd1.Transaction = tx;
            cmd1.CommandText = "DELETE FROM QuizQuestions WHERE QuizId=$id;";
            cmd1.Parameters.AddWithValue("$id", quizId);
            cmd1.ExecuteNonQuery();
        }
        using (var cmd2 = conn.CreateCommand())
        {
            cmd2.Transaction = tx;
            cmd2.CommandText = "DELETE FROM Quizzes WHERE Id=$id;";
            cmd2.Parameters.AddWithValue("$id", quizId);
            cmd2.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Loads all quizzes newest first, then each quiz's questions in OrderNumber order, one query
    /// per quiz. With embedMediaBase64, each media path whose file exists is replaced by its bare
    /// file name, and the whole file is read into base64. A path whose file is missing keeps the
    /// full path and gets no data.
    /// </summary>
    public List<QuizPackage> GetQuizzes(bool embedMediaBase64 = false)
    {
        var result = new List<QuizPackage>();
        using var conn = OpenConnection();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Title, Topic, DurationMinutes, PassPercentage, Notes FROM Quizzes ORDER BY Id DESC;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new QuizPackage
            {
                Id = reader.GetInt32(0),
                Title = reader.GetString(1),
                Topic = reader.GetString(2),
                DurationMinutes = reader.GetInt32(3),
                PassPercentage = reader.GetDouble(4),
                Notes = reader.GetString(5)
            });
        }
        // The quiz reader is closed before the per-quiz question queries run on this same
        // connection.
        reader.Close();

        foreach (var quiz in result)
        {
            using var qcmd = conn.CreateCommand();
            qcmd.CommandText = @"
SELECT Id, OrderNumber, QuestionText, IsTrueFalse, OptionA, OptionB, OptionC, OptionD, OptionE, CorrectOption, CorrectMarks, NegativeMarks, AudioFilePath, ImageFilePath
FROM QuizQuestions WHERE QuizId=$id ORDER BY OrderNumber;";
            qcmd.Parameters.AddWithValue("$id", quiz.Id);
            using var qr = qcmd.ExecuteReader();
            while (qr.Read())
            {
                string? audPath = qr.IsDBNull(12) ? null : qr.GetString(12);
                string? imgPath = qr.IsDBNull(13) ? null : qr.GetString(13);
                var qitem = new QuizQuestionItem
                {
                    Id = qr.GetInt32(0),
                    QuizId = quiz.Id,
                    OrderNumber = qr.GetInt32(1),
                    QuestionText = qr.GetString(2),
                    IsTrueFalse = qr.GetInt32(3) != 0,
                    OptionA = qr.GetString(4),
                    OptionB = qr.GetString(5),
                    OptionC = qr.GetString(6),
                    OptionD = qr.GetString(7),
                    OptionE = qr.GetString(8),
                    CorrectOption = qr.GetString(9),
                    CorrectMarks = qr.GetDouble(10),
                    NegativeMarks = qr.GetDouble(11),
                    AudioFileName = audPath,
                    ImageFileName = imgPath
                };

                if (embedMediaBase64)
                {
                    if (!string.IsNullOrEmpty(audPath) && File.Exists(audPath))
                    {
                        qitem.AudioFileName = Path.GetFileName(audPath);
                        // The whole file is held in memory, and base64 makes it a third larger: 3
                        // MB of audio becomes a 4 MB string.
                        qitem.AudioDataBase64 = Convert.ToBase64String(File.ReadAllBytes(audPath));
                    }
                    if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
                    {
                        qitem.ImageFileName = Path.GetFileName(imgPath);
                        qitem.ImageDataBase64 = Convert.ToBase64String(File.ReadAllBytes(imgPath));
                    }
                }
                quiz.Questions.Add(qitem);
            }
        }
        return result;
    }

    /// <summary>
    /// Appends one row per call with no check for an earlier submission by the same student. Null
    /// text fields become empty strings, and SubmittedAt is stored as local "yyyy-MM-dd HH:mm:ss"
    /// text.
    /// </summary>
    public void SaveQuizResult(QuizSubmissionPayload sub)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO QuizResults (QuizId, QuizTitle, ClassName, Subject, TeacherName, SeatNumber, StudentId, StudentName, CorrectCount, WrongCount, Score, MaxScore, Percentage, Passed, SubmittedAt)
VALUES ($qid, $qt, $cn, $sub, $tn, $seat, $sid, $sn, $cc, $wc, $sc, $ms, $pct, $p, $at);";
            cmd.Parameters.AddWithValue("$qid", sub.QuizId);
            cmd.Parameters.AddWithValue("$qt", sub.QuizTitle);
            cmd.Parameters.AddWithValue("$cn", sub.ClassName ?? "");
            cmd.Parameters.AddWithValue("$sub", sub.Subject ?? "");
            cmd.Parameters.AddWithValue("$tn", sub.TeacherName ?? "");
            cmd.Parameters.AddWithValue("$seat", sub.SeatNumber);
            cmd.Parameters.AddWithValue("$sid", sub.StudentId ?? "");
            cmd.Parameters.AddWithValue("$sn", sub.StudentName ?? "");
            cmd.Parameters.AddWithValue("$cc", sub.CorrectCount);
            cmd.Parameters.AddWithValue("$wc", sub.WrongCount);
            cmd.Parameters.AddWithValue("$sc", sub.Score);
            cmd.Parameters.AddWithValue("$ms", sub.MaxScore);
            cmd.Parameters.AddWithValue("$pct", sub.Percentage);
            cmd.Parameters.AddWithValue("$p", sub.Passed ? 1 : 0);
            cmd.Parameters.AddWithValue("$at", sub.SubmittedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Class and subject filters are optional, trimmed and compared ignoring case; a blank value
    /// means no filter. Rows come back newest first by Id. A SubmittedAt that fails to parse is
    /// replaced by the current time.
    /// </summary>
    public List<QuizSubmissionPayload> GetQuizResults(string className = null, string subject = null)
    {
        var list = new List<QuizSubmissionPayload>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        var filters = new List<string>();
        // Parameters may be added before CommandText is set; only their names have to match the
        // SQL built below.
        if (!string.IsNullOrWhiteSpace(className)) { filters.Add("LOWER(ClassName) = LOWER($cn)"); cmd.Parameters.AddWithValue("$cn", className.Trim()); }
        if (!string.IsNullOrWhiteSpace(subject)) { filters.Add("LOWER(Subject) = LOWER($sub)"); cmd.Parameters.AddWithValue("$sub", subject.Trim()); }
        string where = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";
        cmd.CommandText = @"
SELECT QuizId, QuizTitle, ClassName, Subject, TeacherName, SeatNumber, StudentId, StudentName, CorrectCount, WrongCount, Score, MaxScore, Percentage, Passed, SubmittedAt
FROM QuizResults " + where + " ORDER BY Id DESC;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            DateTime dt = DateTime.TryParse(reader.GetString(14), out DateTime parsed) ? parsed : DateTime.Now;
            list.Add(new QuizSubmissionPayload
            {
                QuizId = reader.GetInt32(0),
                QuizTitle = reader.GetString(1),
                ClassName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Subject = reader.IsDBNull(3) ? "" : reader.GetString(3),
                TeacherName = reader.IsDBNull(4) ? "" : reader.GetString(4),
                SeatNumber = reader.GetInt32(5),
                StudentId = reader.GetString(6),
                StudentName = reader.GetString(7),
                CorrectCount = reader.GetInt32(8),
                WrongCount = reader.GetInt32(9),
                Score = reader.GetDouble(10),
                MaxScore = reader.GetDouble(11),
                Percentage = reader.GetDouble(12),
                Passed = reader.GetInt32(13) != 0,
                SubmittedAt = dt
            });
        }
        return list;
    }

    /// <summary>
    /// Uses the same filters as GetQuizResults; with both blank, every quiz result is deleted.
    /// Returns the number of rows removed.
    /// </summary>
    public int ClearQuizResults(string className = null, string subject = null)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(className)) { filters.Add("LOWER(ClassName) = LOWER($cn)"); cmd.Parameters.AddWithValue("$cn", className.Trim()); }
            if (!string.IsNullOrWhiteSpace(subject)) { filters.Add("LOWER(Subject) = LOWER($sub)"); cmd.Parameters.AddWithValue("$sub", subject.Trim()); }
            cmd.CommandText = filters.Count > 0 ? "DELETE FROM QuizResults WHERE " + string.Join(" AND ", filters) + ";" : "DELETE FROM QuizResults;";
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Appends one row. A null language becomes "en", a null engine mode becomes "Offline", and
    /// other null text becomes empty.
    /// </summary>
    public void SavePronunciationResult(PronunciationCheckResultPayload res)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO PronunciationResults(ClassName, Subject, TeacherName, SeatNumber, StudentName, Language, EngineMode, OverallScore, AccuracyScore, FluencyScore, WordsPerMinute, TargetText, HeardText, Feedback, EvaluatedAt)
VALUES ($cn, $sub, $tn, $seat, $sn, $lang, $eng, $ov, $acc, $flu, $wpm, $tgt, $hrd, $fb, $at);";
            cmd.Parameters.AddWithValue("$cn", res.ClassName ?? "");
            cmd.Parameters.AddWithValue("$sub", res.Subject ?? "");
            cmd.Parameters.AddWithValue("$tn", res.TeacherName ?? "");
            cmd.Parameters.AddWithValue("$seat", res.SeatNumber);
            cmd.Parameters.AddWithValue("$sn", res.StudentName ?? "");
            cmd.Parameters.AddWithValue("$lang", res.Language ?? "en");
            cmd.Parameters.AddWithValue("$eng", res.EngineMode ?? "Offline");
            cmd.Parameters.AddWithValue("$ov", res.OverallScore);
            cmd.Parameters.AddWithValue("$acc", res.AccuracyScore);
            cmd.Parameters.AddWithValue("$flu", res.FluencyScore);
            cmd.Parameters.AddWithValue("$wpm", res.WordsPerMinute);
            cmd.Parameters.AddWithValue("$tgt", res.TargetText ?? "");
            cmd.Parameters.AddWithValue("$hrd", res.HeardText ?? "");
            cmd.Parameters.AddWithValue("$fb", res.Feedback ?? "");
            cmd.Parameters.AddWithValue("$at", res.EvaluatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Applies the same class and subject filters as GetQuizResults and returns at most limit rows,
    /// newest first. Example: with limit 500 and 800 matching rows, the latest 500 are returned.
    /// </summary>
    public List<PronunciationCheckResultPayload> GetPronunciationResults(int limit = 500, string className = null, string subject = null)
    {
        var list = new List<PronunciationCheckResultPayload>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        var filters = new List<string>();
        if (!string.IsNullOrWhiteSpace(className)) { filters.Add("LOWER(ClassName) = LOWER($cn)"); cmd.Parameters.AddWithValue("$cn", className.Trim()); }
        if (!string.IsNullOrWhiteSpace(subject)) { filters.Add("LOWER(Subject) = LOWER($sub)"); cmd.Parameters.AddWithValue("$sub", subject.Trim()); }
        string where = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";
        cmd.CommandText = @"
SELECT ClassName, Subject, TeacherName, SeatNumber, StudentName, Language, EngineMode, OverallScore, AccuracyScore, FluencyScore, WordsPerMinute, TargetText, HeardText, Feedback, EvaluatedAt
FROM PronunciationResults " + where + " ORDER BY Id DESC LIMIT $lim;";
        cmd.Parameters.AddWithValue("$lim", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            DateTime dt = DateTime.TryParse(reader.GetString(14), out DateTime parsed) ? parsed : DateTime.Now;
            list.Add(new PronunciationCheckResultPayload
            {
                ClassName = reader.IsDBNull(0) ? "" : reader.GetString(0),
                Subject = reader.IsDBNull(1) ? "" : reader.GetString(1),
                TeacherName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                SeatNumber = reader.GetInt32(3),
                StudentName = reader.GetString(4),
                Language = reader.GetString(5),
                EngineMode = reader.GetString(6),
                OverallScore = reader.GetInt32(7),
                AccuracyScore = reader.GetInt32(8),
                FluencyScore = reader.GetInt32(9),
                WordsPerMinute = reader.GetInt32(10),
                TargetText = reader.GetString(11),
                HeardText = reader.GetString(12),
                Feedback = reader.GetString(13),
                EvaluatedAt = dt
            });
        }
        return list;
    }

    /// <summary>
    /// With both filters blank, every pronunciation result is deleted. Returns the number of rows
    /// removed.
    /// </summary>
    public int ClearPronunciationResults(string className = null, string subject = null)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(className)) { filters.Add("LOWER(ClassName) = LOWER($cn)"); cmd.Parameters.AddWithValue("$cn", className.Trim()); }
            if (!string.IsNullOrWhiteSpace(subject)) { filters.Add("LOWER(Subject) = LOWER($sub)"); cmd.Parameters.AddWithValue("$sub", subject.Trim()); }
            cmd.CommandText = filters.Count > 0 ? "DELETE FROM PronunciationResults WHERE " + string.Join(" AND ", filters) + ";" : "DELETE FROM PronunciationResults;";
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Gathers every class name found in Classes, results, rosters and attendance, drops case
    /// variants and sorts ignoring case. activeClassName is then moved to the front in its own
    /// spelling. Example: rows "7A", "7a" and "7B" with active "7b" give ["7b", "7A"], since "7b"
    /// entered the set first.
    /// </summary>
    public List<string> GetScoreClassNames(string activeClassName = null)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(activeClassName)) set.Add(activeClassName.Trim());
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Name FROM Classes
UNION SELECT DISTINCT ClassName FROM QuizResults WHERE ClassName <> ''
UNION SELECT DISTINCT ClassName FROM PronunciationResults WHERE ClassName <> ''
UNION SELECT DISTINCT ClassName FROM ClassRoster WHERE ClassName <> ''
UNION SELECT DISTINCT ClassName FROM AttendanceRecords WHERE ClassName <> ''
ORDER BY 1;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string name = reader.GetString(0).Trim();
            if (!string.IsNullOrEmpty(name)) set.Add(name);
        }

        // This sort sets the output order; the SQL ORDER BY does not survive the HashSet.
        var list = set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        if (!string.IsNullOrWhiteSpace(activeClassName))
        {
            list.RemoveAll(x => x.Equals(activeClassName.Trim(), StringComparison.OrdinalIgnoreCase));
            list.Insert(0, activeClassName.Trim());
        }
        return list;
    }

    // ================= DAFTAR SISWA / ROSTER KELAS =================
    public List<RosterStudent> GetClassRoster(string className)
    {
        // A blank class name returns an empty list without opening a connection. Students with a
        // preferred seat come first in seat order, then those with seat 0 by name. Example: seats
        // 3, 0 and 1 come back as 1, 3, 0.
        var list = new List<RosterStudent>();
        if (string.IsNullOrWhiteSpace(className)) return list;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, ClassName, StudentId, StudentName, PreferredSeat
FROM ClassRoster
WHERE LOWER(ClassName) = LOWER($cn)
ORDER BY CASE WHEN PreferredSeat > 0 THEN 0 ELSE 1 END, PreferredSeat, StudentName COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("$cn", className.Trim());
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new RosterStudent
            {
                Id = r.GetInt32(0),
                ClassName = r.GetString(1),
                StudentId = r.IsDBNull(2) ? "" : r.GetString(2),
                StudentName = r.GetString(3),
                PreferredSeat = r.GetInt32(4)
            });
        }
        return list;
    }

    /// <summary>Tambah atau perbarui satu baris roster. Match duplikat berdasarkan NIM (jika ada) atau Nama (case-insensitive).</summary>
    public int UpsertRosterStudent(RosterStudent student)
    {
        // Returns 0 without writing when the class or the name is blank; otherwise returns the Id
        // of the row updated or inserted.
        if (string.IsNullOrWhiteSpace(student.ClassName) || string.IsNullOrWhiteSpace(student.StudentName)) return 0;
        lock (_writeLock)
        {
            string cn = student.ClassName.Trim();
            string sid = (student.StudentId ?? "").Trim();
            string sn = student.StudentName.Trim();
            // Seats outside 0..40 are pulled into range: 45 is stored as 40 and -3 as 0. Seat 0
            // means no preferred seat, as the ordering in GetClassRoster shows.
            int seat = Math.Clamp(student.PreferredSeat, 0, 40);
            using var conn = OpenConnection();
            // Pastikan kelas ada di tabel Classes.
            EnsureClassroomInternal(conn, cn);
            // When a student id is given, a row in the class with that id or that name matches;
            // without an id, only the name counts. If several rows match, LIMIT 1 picks one of
            // them.
            int existingId = 0;
            using (var q = conn.CreateCommand())
            {
                if (!string.IsNullOrEmpty(sid))
                {
                    q.CommandText = "SELECT Id FROM ClassRoster WHERE LOWER(ClassName)=LOWER($cn) AND (LOWER(StudentId)=LOWER($sid) OR LOWER(StudentName)=LOWER($sn)) LIMIT 1;";
                    q.Parameters.AddWithValue("$sid", sid);
                }
                else
                {
                    q.CommandText = "SELECT Id FROM ClassRoster WHERE LOWER(ClassName)=LOWER($cn) AND LOWER(StudentName)=LOWER($sn) LIMIT 1;";
                }
                q.Parameters.AddWithValue("$cn", cn);
                q.Parameters.AddWithValue("$sn", sn);
                object o = q.ExecuteScalar();
                if (o != null && o != DBNull.Value) existingId = Convert.ToInt32(o);
            }
            // The update also replaces StudentId with sid, so an upsert without an id clears the
            // id on the row it matched by name. Example: a stored ("S01", "Ani") updated with ("",
            // "ani") becomes ("", "ani").
            if (existingId > 0)
            {
                using var u = conn.CreateCommand();
                u.CommandText = "UPDATE ClassRoster SET StudentId=$sid, StudentName=$sn, PreferredSeat=$ps WHERE Id=$id;";
                u.Parameters.AddWithValue("$sid", sid);
                u.Parameters.AddWithValue("$sn", sn);
                u.Parameters.AddWithValue("$ps", seat);
                u.Parameters.AddWithValue("$id", existingId);
                u.ExecuteNonQuery();
                return existingId;
            }
            using var i = conn.CreateCommand();
            i.CommandText = "INSERT INTO ClassRoster (ClassName, StudentId, StudentName, PreferredSeat) VALUES ($cn, $sid, $sn, $ps); SELECT last_insert_rowid();";
            i.Parameters.AddWithValue("$cn", cn);
            i.Parameters.AddWithValue("$sid", sid);
            i.Parameters.AddWithValue("$sn", sn);
            i.Parameters.AddWithValue("$ps", seat);
            return Convert.ToInt32(i.ExecuteScalar());
        }
    }

    /// <summary>
    /// Clears the class roster first when replaceExisting is set, then upserts each named student
    /// into className, overwriting each input's ClassName. Entries without a name are skipped. The
    /// count includes updates, so two entries with the same name count 2 but leave one row. The
    /// clear and each upsert take the lock separately, so the import is not one transaction.
    /// </summary>
    public int ImportRosterStudents(string className, IEnumerable<RosterStudent> students, bool replaceExisting = false)
    {
        if (string.IsNullOrWhiteSpace(className)) return 0;
        string cn = className.Trim();
        if (replaceExisting) ClearClassRoster(cn);
        int count = 0;
        foreach (var s in students)
        {
            if (string.IsNullOrWhiteSpace(s.StudentName)) continue;
            s.ClassName = cn;
            if (UpsertRosterStudent(s) > 0) count++;
        }
        return count;
    }

    /// <summary>
    /// An id with no matching row deletes nothing and reports nothing.
    /// </summary>
    public void DeleteRosterStudent(int id)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ClassRoster WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A blank name returns 0. Otherwise it deletes the class's roster rows, matching the name
    /// ignoring case, and returns how many were removed.
    /// </summary>
    public int ClearClassRoster(string className)
    {
        if (string.IsNullOrWhiteSpace(className)) return 0;
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ClassRoster WHERE LOWER(ClassName) = LOWER($cn);";
            cmd.Parameters.AddWithValue("$cn", className.Trim());
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs on the caller's connection under the caller's lock. An existing class keeps its seat
    /// count. A new one is recorded with 36 seats but gets no Seats rows, unlike a class made by
    /// EnsureClassroom.
    /// </summary>
    private static void EnsureClassroomInternal(SqliteConnection conn, string className)
    {
        using var c = conn.CreateCommand();
        c.CommandText = "INSERT OR IGNORE INTO Classes (Name, SeatCount) VALUES ($n, 36);";
        c.Parameters.AddWithValue("$n", className);
        c.ExecuteNonQuery();
    }

    // ================= ABSENSI / PRESENSI =================
    /// <summary>Catat check-in siswa. Idempotent per tanggal+kelas+mapel+nama.</summary>
    public void RecordAttendanceCheckIn(string className, string studentId, string studentName, int seatNumber, string sessionDate = null, string subject = null, string teacherName = null)
    {
        // Returns without writing when the class or the name is blank. A blank sessionDate means
        // today's local date as "yyyy-MM-dd". A supplied date is compared as exact text, so it
        // must use the same format to find earlier rows.
        if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(studentName)) return;
        string cn = className.Trim();
        string sid = (studentId ?? "").Trim();
        string sn = studentName.Trim();
        string sub = (subject ?? "").Trim();
        string tn = (teacherName ?? "").Trim();
        string d = string.IsNullOrWhiteSpace(sessionDate) ? DateTime.Now.ToString("yyyy-MM-dd") : sessionDate.Trim();
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            int existingId = 0;
            using (var q = conn.CreateCommand())
            {
                // One row per date, class and subject (ignoring case) for a student matched by
                // name, or by id when an id is given. An empty subject matches only rows whose
                // subject is empty.
                q.CommandText = @"
SELECT Id FROM AttendanceRecords
WHERE SessionDate = $dt AND LOWER(ClassName) = LOWER($cn) AND LOWER(Subject) = LOWER($sub)
  AND (LOWER(StudentName) = LOWER($sn) OR ($sid <> '' AND LOWER(StudentId) = LOWER($sid)))
LIMIT 1;";
                q.Parameters.AddWithValue("$dt", d);
                q.Parameters.AddWithValue("$cn", cn);
                q.Parameters.AddWithValue("$sub", sub);
                q.Parameters.AddWithValue("$sn", sn);
                q.Parameters.AddWithValue("$sid", sid);
                object o = q.ExecuteScalar();
                if (o != null && o != DBNull.Value) existingId = Convert.ToInt32(o);
            }
            if (existingId > 0)
            {
                using var u = conn.CreateCommand();
                // A repeat check-in moves the seat and resets Status to "Hadir" but keeps the
                // first CheckInAt. A blank id or teacher name leaves the stored value in place.
                u.CommandText = "UPDATE AttendanceRecords SET SeatNumber = $seat, StudentId = CASE WHEN $sid <> '' THEN $sid ELSE StudentId END, TeacherName = CASE WHEN $tn <> '' THEN $tn ELSE TeacherName END, Status = 'Hadir' WHERE Id = $id;";
                u.Parameters.AddWithValue("$seat", seatNumber);
                u.Parameters.AddWithValue("$sid", sid);
                u.Parameters.AddWithValue("$tn", tn);
                u.Parameters.AddWithValue("$id", existingId);
                u.ExecuteNonQuery();
            }
            else
            {
                using var i = conn.CreateCommand();
                i.CommandText = @"
INSERT INTO AttendanceRecords (SessionDate, ClassName, Subject, TeacherName, StudentId, StudentName, SeatNumber, Status, CheckInAt, Notes)
VALUES ($dt, $cn, $sub, $tn, $sid, $sn, $seat, 'Hadir', $at, '');";
                i.Parameters.AddWithValue("$dt", d);
                i.Parameters.AddWithValue("$cn", cn);
                i.Parameters.AddWithValue("$sub", sub);
                i.Parameters.AddWithValue("$tn", tn);
                i.Parameters.AddWithValue("$sid", sid);
                i.Parameters.AddWithValue("$sn", sn);
                i.Parameters.AddWithValue("$seat", seatNumber);
                // CheckInAt uses the round-trip "O" format, unlike the other timestamps in this
                // class; GetAttendanceReport reads it back with DateTime.TryParse.
                i.Parameters.AddWithValue("$at", DateTime.Now.ToString("O"));
                i.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Bangun rekap absensi untuk kelas + tanggal.
    /// – Jika ada roster kelas, tampilkan semua siswa roster dengan status diturunkan dari catatan atau status online.
    /// – Siswa yang tercatat di tanggal tersebut tapi TIDAK ada di roster tetap ditampilkan (agar tidak ada data yang tersembunyi).
    /// – Jika roster kosong, fallback ke semua catatan tanggal itu.
    /// </summary>
    public List<AttendanceRecord> GetAttendanceReport(string className, string sessionDate = null, IReadOnlyCollection<StudentSessionInfo> liveOnlineSeats = null, string subject = null)
    {
        string cn = (className ?? "").Trim();
        string selectedSubject = (subject ?? "").Trim();
        string d = string.IsNullOrWhiteSpace(sessionDate) ? DateTime.Now.ToString("yyyy-MM-dd") : sessionDate.Trim();
        // Live online seats are taken into account only when the report date equals today's local
        // date.
        bool isToday = d == DateTime.Now.ToString("yyyy-MM-dd");

        // A blank class yields an empty roster, and the record query then looks for rows whose
        // ClassName is ''.
        var roster = GetClassRoster(cn);
        var existing = new List<AttendanceRecord>();
        using (var conn = OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            // With a subject, only that subject's rows are read; without one, rows of every
            // subject for the date and class are read.
            if (!string.IsNullOrWhiteSpace(selectedSubject))
            {
                cmd.CommandText = @"
SELECT Id, SessionDate, ClassName, Subject, TeacherName, StudentId, StudentName, SeatNumber, Status, CheckInAt, Notes
FROM AttendanceRecords
WHERE SessionDate = $dt AND LOWER(ClassName) = LOWER($cn) AND LOWER(Subject) = LOWER($sub)
ORDER BY CheckInAt ASC;";
                cmd.Parameters.AddWithValue("$sub", selectedSubject);
            }
            else
            {
                cmd.CommandText = @"
SELECT Id, SessionDate, ClassName, Subject, TeacherName, StudentId, StudentName, SeatNumber, Status, CheckInAt, Notes
FROM AttendanceRecords
WHERE SessionDate = $dt AND LOWER(ClassName) = LOWER($cn)
ORDER BY CheckInAt ASC;";
            }
            cmd.Parameters.AddWithValue("$dt", d);
            cmd.Parameters.AddWithValue("$cn", cn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                existing.Add(new AttendanceRecord
                {
                    Id = r.GetInt32(0),
                    SessionDate = r.GetString(1),
                    ClassName = r.GetString(2),
                    Subject = r.IsDBNull(3) ? "" : r.GetString(3),
                    TeacherName = r.IsDBNull(4) ? "" : r.GetString(4),
                    StudentId = r.IsDBNull(5) ? "" : r.GetString(5),
                    StudentName = r.GetString(6),
                    SeatNumber = r.GetInt32(7),
                    Status = r.GetString(8),
                    CheckInAt = DateTime.TryParse(r.GetString(9), out var t) ? t : (DateTime?)null,
                    Notes = r.IsDBNull(10) ? "" : r.GetString(10)
                });
            }
        }

        var result = new List<AttendanceRecord>();
        // Ids of stored rows already shown for a roster student, so the second pass lists each
        // remaining row once.
        var usedIds = new HashSet<int>();

        // 1) Baris roster.
        foreach (var s in roster)
        {
            // Picks the first stored row, earliest by the CheckInAt text, whose id matches (when
            // the roster entry has one) or whose name matches, ignoring case.
            var rec = existing.FirstOrDefault(a =>
                (!string.IsNullOrWhiteSpace(s.StudentId) && a.StudentId.Equals(s.StudentId, StringComparison.OrdinalIgnoreCase)) ||
                a.StudentName.Equals(s.StudentName, StringComparison.OrdinalIgnoreCase));
            // A seat counts as live only when it is online and its student id or name matches this
            // roster entry.
            var live = isToday && liveOnlineSeats != null
                ? liveOnlineSeats.FirstOrDefault(x => x.IsOnline && ((!string.IsNullOrWhiteSpace(s.StudentId) && x.StudentId.Equals(s.StudentId, StringComparison.OrdinalIgnoreCase)) || x.StudentName.Equals(s.StudentName, StringComparison.OrdinalIgnoreCase)))
                : null;
            // This branch shows "Hadir" whatever Status was stored. A live seat replaces the
            // stored seat number and sets the note to "Online".
            if (rec != null)
            {
                usedIds.Add(rec.Id);
                result.Add(new AttendanceRecord
                {
                    Id = rec.Id,
                    SessionDate = d,
                    ClassName = cn,
                    Subject = string.IsNullOrWhiteSpace(rec.Subject) ? selectedSubject : rec.Subject,
                    TeacherName = rec.TeacherName,
                    StudentId = string.IsNullOrWhiteSpace(s.StudentId) ? rec.StudentId : s.StudentId,
                    StudentName = s.StudentName,
                    SeatNumber = live != null ? live.SeatNumber : rec.SeatNumber,
                    Status = "Hadir",
                    CheckInAt = rec.CheckInAt,
                    Notes = live != null ? "Online" : rec.Notes
                });
            }
            else if (live != null && string.IsNullOrWhiteSpace(selectedSubject))
            {
                // Being online without a stored row counts as present only when no subject is
                // selected. This row has no Id set and uses the current time as its check-in, and
                // nothing is written to the database.
                result.Add(new AttendanceRecord
                {
                    SessionDate = d, ClassName = cn, Subject = selectedSubject, StudentId = s.StudentId, StudentName = s.StudentName,
                    SeatNumber = live.SeatNumber, Status = "Hadir", CheckInAt = DateTime.Now, Notes = "Online"
                });
            }
            else
            {
                // Every other roster student is shown as absent at their preferred seat, which is
                // 0 when none is set.
                result.Add(new AttendanceRecord
                {
                    SessionDate = d, ClassName = cn, Subject = selectedSubject, StudentId = s.StudentId, StudentName = s.StudentName,
                    SeatNumber = s.PreferredSeat, Status = "Tidak Hadir", CheckInAt = null, Notes = ""
                });
            }
        }

        // 2) Check-in tanpa roster (roster kosong atau nama tidak terdaftar): tetap tampilkan.
        foreach (var rec in existing)
        {
            // Rows not matched to any roster student are marked "Hadir (Manual)" when a roster
            // exists and plain "Hadir" when it is empty. Example: roster Ani and Budi, today's
            // rows for Ani and Citra, Budi online, no subject. The report shows Ani "Hadir" from
            // her row, Budi "Hadir" with the note Online, and Citra "Hadir (Manual)".
            if (usedIds.Contains(rec.Id)) continue;
            result.Add(new AttendanceRecord
            {
                Id = rec.Id,
                SessionDate = d,
                ClassName = cn,
                Subject = string.IsNullOrWhiteSpace(rec.Subject) ? selectedSubject : rec.Subject,
                TeacherName = rec.TeacherName,
                StudentId = rec.StudentId,
                StudentName = rec.StudentName,
                SeatNumber = rec.SeatNumber,
                Status = roster.Count > 0 ? "Hadir (Manual)" : "Hadir",
                CheckInAt = rec.CheckInAt,
                Notes = rec.Notes
            });
        }

        return result;
    }

    /// <summary>
    /// Each non-blank argument narrows the delete, and the date is matched as exact text. With all
    /// three blank, every attendance row is deleted. Returns the number of rows removed.
    /// </summary>
    public int ClearAttendanceRecords(string className, string sessionDate = null, string subject = null)
    {
        lock (_writeLock)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(className)) { filters.Add("LOWER(ClassName)=LOWER($cn)"); cmd.Parameters.AddWithValue("$cn", className.Trim()); }
            if (!string.IsNullOrWhiteSpace(sessionDate)) { filters.Add("SessionDate=$dt"); cmd.Parameters.AddWithValue("$dt", sessionDate.Trim()); }
            if (!string.IsNullOrWhiteSpace(subject)) { filters.Add("LOWER(Subject)=LOWER($sub)"); cmd.Parameters.AddWithValue("$sub", subject.Trim()); }
            cmd.CommandText = filters.Count > 0 ? "DELETE FROM AttendanceRecords WHERE " + string.Join(" AND ", filters) + ";" : "DELETE FROM AttendanceRecords;";
            return cmd.ExecuteNonQuery();
        }
    }
}
