/*
 * Runs each test against a fresh SQLite file in its own temporary folder. The tests cover seeded
 * logins, settings, accounts and the last-admin rule, seats, quizzes, results, rosters, attendance
 * and corrupt-file recovery. UserHash bypasses the database class with a direct connection to read
 * or overwrite a stored password hash.
 */
using Elrator.Core.Data;
using Elrator.Core.Models;

namespace Elrator.Tests;

public class DatabaseTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly ElratorDatabase _db;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from the seeded state.
    /// </summary>
    public DatabaseTests() => _db = new ElratorDatabase(_dir.File("lab.db"));

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// With no newHash the query returns the stored hash; with one it runs an update and the scalar
    /// result goes unused.
    /// </summary>
    private object? UserHash(string user, string? newHash = null)
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_db.DatabasePath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = newHash == null
            ? "SELECT PasswordHash FROM Users WHERE Username = $u;"
            : "UPDATE Users SET PasswordHash = $h WHERE Username = $u;";
        cmd.Parameters.AddWithValue("$u", user);
        cmd.Parameters.AddWithValue("$h", newHash ?? "");
        return cmd.ExecuteScalar();
    }

    [Fact]
    public void SeededAdminLogsInAndWrongPasswordDoesNot()
    {
        var ok = _db.ValidateLoginFull("admin", "admin123");
        Assert.True(ok.Success);
        Assert.Equal("Admin", ok.Account.Role);
        Assert.False(_db.ValidateLoginFull("admin", "wrong").Success);
    }

    [Fact]
    public void SettingsRoundTripAndMissingKeyGivesDefault()
    {
        _db.SetSetting("Theme", "dark");
        _db.SetSetting("Theme", "light");
        Assert.Equal("light", _db.GetSetting("Theme"));
        Assert.Equal("fallback", _db.GetSetting("Missing", "fallback"));
    }

    [Fact]
    public void AccountsAreCreatedUpdatedReKeyedAndDeleted()
    {
        // The name is expected trimmed and lower-cased and the role capitalised, as the login with
        // "SARI" below shows.
        Assert.True(_db.CreateOrUpdateUserChecked(" Sari ", "pass1", "Bu Sari", "teacher", "Bahasa Arab").ok);
        var login = _db.ValidateLoginFull("SARI", "pass1");
        Assert.True(login.Success);
        Assert.Equal(("sari", "Teacher", "Bahasa Arab"), (login.Account.Username, login.Account.Role, login.Account.DefaultSubject));

        // The same password is stored salted per account; a hash in the older form still logs in.
        _db.CreateOrUpdateUser("rina", "pass1", "Bu Rina");
        Assert.NotEqual(UserHash("sari"), UserHash("rina"));
        // Overwrites rina's hash with an unsalted, hex-encoded SHA-256 of a fixed prefix followed
        // by the password.
        UserHash("rina", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("ELRATOR_SALT_V5:pass1"))));
        Assert.True(_db.ValidateLoginFull("rina", "pass1").Success);

        // A blank password on an existing account keeps the old one.
        Assert.True(_db.CreateOrUpdateUserChecked("sari", "", "Ibu Sari").ok);
        Assert.Equal("Ibu Sari", _db.ValidateLoginFull("sari", "pass1").Account.DisplayName);

        // A wrong current password and a two-character new one are both refused, while a
        // five-character one passes.
        Assert.False(_db.ChangeUserPassword("sari", "wrong", "pass2").ok);
        Assert.False(_db.ChangeUserPassword("sari", "pass1", "p2").ok);
        Assert.True(_db.ChangeUserPassword("sari", "pass1", "pass2").ok);
        Assert.True(_db.ValidateLoginFull("sari", "pass2").Success);

        Assert.True(_db.DeleteUser("sari").ok);
        Assert.False(_db.ValidateLoginFull("sari", "pass2").Success);
        Assert.False(_db.DeleteUser("sari").ok);
    }

    [Fact]
    public void TheLastAdminCanBeNeitherDemotedNorDeleted()
    {
        // Saving the only admin with the Teacher role would demote it, so it is refused just as
        // deleting it is.
        Assert.False(_db.CreateOrUpdateUserChecked("admin", "", "Admin", "Teacher").ok);
        Assert.False(_db.DeleteUser("admin").ok);

        _db.CreateOrUpdateUser("kepala", "kepala1", "Kepala Lab", "Admin");
        Assert.True(_db.DeleteUser("admin").ok);
        Assert.Contains(_db.GetAllUsers(), u => u.Username == "kepala" && u.Role == "Admin");
    }

    [Fact]
    public void ClassroomsSeatsSubjectsAndScoreClassNames()
    {
        Assert.Equal(new[] { "Lab Bahasa Utama" }, _db.GetClassNames());
        _db.EnsureClassroom("XI IPA 1", 8);

        var seats = _db.LoadSeats("XI IPA 1", 5);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, seats.Select(s => s.SeatNumber));
        // Pins the default layout: seat 2 of a five-seat room sits at (216, 24), and seat 5 of an
        // eight-seat room is in group 2.
        Assert.Equal((216d, 24d, 2), (seats[1].PosX, seats[1].PosY, _db.LoadSeats("XI IPA 1", 8)[4].GroupId));

        var seat = seats[2];
        seat.PosX = 500; seat.GroupId = 7; seat.StudentName = "Budi"; seat.MacAddress = "AA-BB";
        _db.UpdateSeatLayoutAndMeta("XI IPA 1", seat);
        var reloaded = _db.LoadSeats("XI IPA 1", 5)[2];
        Assert.Equal((500d, 7, "Budi", "AA-BB"), (reloaded.PosX, reloaded.GroupId, reloaded.StudentName, reloaded.MacAddress));

        _db.SavePronunciationResult(new PronunciationCheckResultPayload { ClassName = "X Bahasa", Subject = "Bahasa Korea", StudentName = "Ani" });
        // The class passed in comes first, then the others, including one known only from a saved
        // result; without an argument, names come back in ordinal order.
        Assert.Equal(new[] { "XI IPA 1", "Lab Bahasa Utama", "X Bahasa" }, _db.GetScoreClassNames("XI IPA 1"));
        Assert.Equal(new[] { "Lab Bahasa Utama", "X Bahasa", "XI IPA 1" }, _db.GetScoreClassNames());

        // The given subject leads the list, subjects from saved results are included, and Bahasa
        // Inggris appears exactly once.
        var subjects = _db.GetSubjects("Seni Musik");
        Assert.Equal("Seni Musik", subjects[0]);
        Assert.Contains("Bahasa Korea", subjects);
        Assert.Single(subjects, s => s == "Bahasa Inggris");
    }

    [Fact]
    public void QuizzesAreSeededSavedUpdatedAndDeleted()
    {
        // The seeded quiz has four questions, the last of them true/false.
        var seeded = Assert.Single(_db.GetQuizzes());
        Assert.Equal(4, seeded.Questions.Count);
        Assert.True(seeded.Questions[3].IsTrueFalse);

        var audio = _dir.File("q1.wav");
        File.WriteAllBytes(audio, new byte[] { 1, 2, 3 });
        var pkg = new QuizPackage
        {
            Title = "Listening 1",
            Questions =
            {
                new QuizQuestionItem { QuestionText = "Q1", OptionA = "a", OptionB = "b", CorrectOption = "B", AudioFileName = audio },
                new QuizQuestionItem { QuestionText = "Q2", OptionA = "a", OptionB = "b" }
            }
        };
        int id = _db.SaveQuizPackage(pkg);
        var saved = _db.GetQuizzes(embedMediaBase64: true).First(q => q.Id == id);
        Assert.Equal(new[] { 1, 2 }, saved.Questions.Select(q => q.OrderNumber));
        // Only the file name of the audio path is kept, and embedMediaBase64 returns its bytes 1,
        // 2, 3 as "AQID"; order numbers follow list order.
        Assert.Equal(("B", "q1.wav", "AQID"), (saved.Questions[0].CorrectOption, saved.Questions[0].AudioFileName, saved.Questions[0].AudioDataBase64));

        pkg.Title = "Listening 1b";
        pkg.Questions.RemoveAt(1);
        // Saving the same package object again returns the same id and replaces its question list
        // rather than adding to it.
        Assert.Equal(id, _db.SaveQuizPackage(pkg));
        var updated = _db.GetQuizzes().First(q => q.Id == id);
        Assert.Equal(("Listening 1b", 1), (updated.Title, updated.Questions.Count));

        _db.DeleteQuizPackage(id);
        Assert.DoesNotContain(_db.GetQuizzes(), q => q.Id == id);
    }

    [Fact]
    public void QuizAndPronunciationResultsFilterByClassAndSubjectAndClear()
    {
        foreach (var (cls, subj) in new[] { ("A", "Inggris"), ("A", "Arab"), ("B", "Inggris") })
        {
            _db.SaveQuizResult(new QuizSubmissionPayload { ClassName = cls, Subject = subj, StudentName = "S-" + cls + subj, Score = 80, Passed = true });
            _db.SavePronunciationResult(new PronunciationCheckResultPayload { ClassName = cls, Subject = subj, StudentName = "S-" + cls + subj, OverallScore = 90 });
        }

        Assert.Equal(3, _db.GetQuizResults().Count);
        // Filters match regardless of case: "a" finds both class A rows, and ("A", "inggris")
        // finds exactly one row.
        Assert.Equal(2, _db.GetQuizResults(className: "a").Count);
        var one = Assert.Single(_db.GetQuizResults("A", "inggris"));
        Assert.Equal(("S-AInggris", 80d, true), (one.StudentName, one.Score, one.Passed));
        Assert.Equal(2, _db.GetPronunciationResults(className: null, subject: "Inggris").Count);
        Assert.Single(_db.GetPronunciationResults(limit: 1));

        // Each clear returns the number of rows removed: one for class B, then the two that
        // remain.
        Assert.Equal(1, _db.ClearQuizResults("B"));
        Assert.Equal(2, _db.ClearQuizResults());
        // Both class and subject must match, so only the A/Arab row goes, leaving two.
        Assert.Equal(1, _db.ClearPronunciationResults("A", "Arab"));
        Assert.Equal(2, _db.GetPronunciationResults().Count);
    }

    [Fact]
    public void RosterUpsertsImportsDeletesAndClears()
    {
        int id = _db.UpsertRosterStudent(new RosterStudent { ClassName = "X-1", StudentId = "001", StudentName = "Ani", PreferredSeat = 3 });
        // Same NIS under another name updates the row rather than adding one.
        Assert.Equal(id, _db.UpsertRosterStudent(new RosterStudent { ClassName = "x-1", StudentId = "001", StudentName = "Ani Lestari", PreferredSeat = 99 }));
        var row = Assert.Single(_db.GetClassRoster("X-1"));
        Assert.Equal(("Ani Lestari", 40), (row.StudentName, row.PreferredSeat));
        Assert.Contains("X-1", _db.GetClassNames());

        int imported = _db.ImportRosterStudents("X-1", new[]
        {
            new RosterStudent { StudentName = "Budi" },
            new RosterStudent { StudentName = " " },
            new RosterStudent { StudentName = "Citra", PreferredSeat = 1 }
        });
        Assert.Equal(2, imported);
        // The blank name was skipped, so two rows counted. The roster is ordered by preferred
        // seat: Citra at 1, then Ani at 40, then Budi, who was given no seat.
        Assert.Equal(new[] { "Citra", "Ani Lestari", "Budi" }, _db.GetClassRoster("X-1").Select(s => s.StudentName));

        _db.DeleteRosterStudent(id);
        Assert.Equal(2, _db.GetClassRoster("X-1").Count);
        // Replacing the roster drops the remaining rows before adding Dedi, leaving one row for
        // the clear below to count.
        Assert.Equal(1, _db.ImportRosterStudents("X-1", new[] { new RosterStudent { StudentName = "Dedi" } }, replaceExisting: true));
        Assert.Equal(1, _db.ClearClassRoster("X-1"));
        Assert.Empty(_db.GetClassRoster("X-1"));
    }

    [Fact]
    public void AttendanceChecksInOncePerDayAndReportsAbsentAndManualRows()
    {
        const string day = "2026-03-02";
        _db.UpsertRosterStudent(new RosterStudent { ClassName = "X-1", StudentId = "001", StudentName = "Ani", PreferredSeat = 4 });
        _db.UpsertRosterStudent(new RosterStudent { ClassName = "X-1", StudentName = "Budi", PreferredSeat = 5 });

        _db.RecordAttendanceCheckIn("X-1", "001", "Ani", 2, day, "Inggris", "Bu Sari");
        // A second same-day check-in without a student id matches Ani by name regardless of case.
        // The report keeps one row for her, with the newer seat 3 and the first teacher name.
        _db.RecordAttendanceCheckIn("X-1", "", "ani", 3, day, "Inggris");
        // Tamu is not on the roster, so the report lists this check-in as a manual row.
        _db.RecordAttendanceCheckIn("X-1", "", "Tamu", 9, day, "Inggris");

        var report = _db.GetAttendanceReport("X-1", day, subject: "Inggris");
        Assert.Equal(3, report.Count);
        Assert.Equal(("Hadir", 3, "Bu Sari"), (report[0].Status, report[0].SeatNumber, report[0].TeacherName));
        // Budi never checked in, so he is reported as absent at his roster seat 5.
        Assert.Equal(("Budi", "Tidak Hadir", 5), (report[1].StudentName, report[1].Status, report[1].SeatNumber));
        Assert.Equal(("Tamu", "Hadir (Manual)"), (report[2].StudentName, report[2].Status));
        // Check-ins are kept per subject, so under another subject no row on the same day has a
        // status starting with Hadir.
        Assert.DoesNotContain(_db.GetAttendanceReport("X-1", day, subject: "Arab"), r => r.Status.StartsWith("Hadir"));

        // Two records are cleared, Ani's and Tamu's, after which every roster row reverts to the
        // absent status.
        Assert.Equal(2, _db.ClearAttendanceRecords("X-1", day, "Inggris"));
        Assert.All(_db.GetAttendanceReport("X-1", day), r => Assert.Equal("Tidak Hadir", r.Status));
    }

    [Fact]
    public void CorruptDatabaseFileIsSetAsideAndRebuilt()
    {
        var path = _dir.File("broken.db");
        // 8192 filler bytes make a file that is not a readable SQLite database.
        File.WriteAllBytes(path, Enumerable.Repeat((byte)0x5A, 8192).ToArray());

        // Opening it is expected to set the file aside as a backup and build a fresh seeded
        // database in its place.
        var db = new ElratorDatabase(path);

        Assert.True(db.WasRecoveredFromCorruption);
        Assert.True(File.Exists(db.CorruptBackupPath));
        Assert.True(db.ValidateLoginFull("admin", "admin123").Success);
    }
}
