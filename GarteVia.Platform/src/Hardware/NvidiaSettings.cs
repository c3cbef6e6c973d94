/*
 * Reads and changes NVIDIA driver profile settings by calling NVAPI entry points that Session
 * looks up by numeric ID through nvapi_QueryInterface, loaded once per process. Every public
 * method opens its own Session, which creates a database session and loads the settings; disposing
 * it destroys the session, and a change reaches the driver only when Save runs after it. Profiles,
 * applications and settings pass as fixed-size, zero-filled byte buffers with a version in the
 * first word and 2048-unit UTF-16 names at fixed offsets. Failures surface as
 * InvalidOperationException, apart from the not-found statuses that single calls turn into null or
 * false.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Platform.Files;

namespace GarteVia.Platform.Hardware;

/// <summary>
/// NVIDIA's driver profiles (the Control Panel's "Manage 3D settings"), through the driver's own
/// NVAPI and its settings database (DRS). Each call opens a session on the database, loads it, and
/// saves it after a change.
/// </summary>
public sealed unsafe class NvidiaSettings(AppPaths paths, TimeProvider time) : INvidiaSettingsReader, INvidiaSettingsWriter
{
    // NvAPI_Status values (nvapi.h).
    private const int Ok = 0, EndEnumeration = -7, SettingNotFound = -160, ProfileNotFound = -163, ExecutableNotFound = -166;

    /// <summary>
    /// Probed once per instance by opening and disposing a session; null means NVAPI answered,
    /// otherwise the failure's message. Lazy keeps that answer for the life of this object, so a
    /// driver that appears later isn't noticed.
    /// </summary>
    private readonly Lazy<string?> _unavailable = new(() =>
    {
        try
        {
            using var drs = Session.Open();
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            // Only these three exception types count as unavailable; any other escapes through
            // Value instead.
            return ex.Message;
        }
    });

    public string? Unavailable => _unavailable.Value;

    /// <summary>
    /// A global target reads the base profile; a program target reads whichever profile the driver
    /// matched to it.
    /// </summary>
    public DrsReading Read(DrsTarget target, uint settingId)
    {
        using var drs = Session.Open();
        if (target.IsGlobal) return drs.Reading(drs.BaseProfile(), settingId);
        // A program without a profile of its own runs with the global value.
        if (drs.FindApplication(target.Program!) is not { } found)
            return new DrsReading(false, null, false, DrsLocation.GlobalProfile, drs.Reading(drs.BaseProfile(), settingId).Value, false, null);
        return drs.Reading(found.Profile, settingId);
    }

    /// <summary>
    /// Walks every profile in the database and keeps those whose own stored value isn't NVIDIA's
    /// preset. For each it reports the profile name, whether it is the base profile (compared by
    /// handle), the program names and the value.
    /// </summary>
    public IReadOnlyList<DrsUserSetting> UserSettings(uint settingId)
    {
        using var drs = Session.Open();
        var baseProfile = drs.BaseProfile();
        var settings = new List<DrsUserSetting>();
        foreach (var profile in drs.Profiles())
        {
            // Only a value stored in this very profile, and not NVIDIA's own preset for it.
            if (drs.Setting(profile, settingId) is not { Location: 0, IsCurrentPredefined: false } setting) continue;
            // ProfileInfo supplies the application count that Applications needs to size its
            // buffer.
            var info = drs.ProfileInfo(profile);
            settings.Add(new DrsUserSetting(info.Name, profile == baseProfile, drs.Applications(profile, info.Apps), setting.Value));
        }
        return settings;
    }

    /// <summary>
    /// Returns the profile name only when it created one, so the caller can later pass it to
    /// DeleteCreatedProfile; null means an existing profile was changed.
    /// </summary>
    public string? SetDword(DrsTarget target, uint settingId, uint value, string? createProfileName)
    {
        using var drs = Session.Open();
        string? created = null;
        nint profile;
        if (target.IsGlobal)
        {
            profile = drs.BaseProfile();
        }
        else if (drs.FindApplication(target.Program!) is { } found
                 // A program given by its path gets a profile of its own, not the one its file name shares.
                 && (!target.OwnProfile || string.Equals(found.Application, target.Program, StringComparison.OrdinalIgnoreCase)))
        {
            // Example: with OwnProfile set for a path ending in game.exe and the driver matching
            // an entry named game.exe, the names differ, so this branch is skipped and a new
            // profile gets the full path. Had the matched entry been the full path itself, its
            // profile would be reused here.
            profile = found.Profile;
        }
        else
        {
            // Without a name to create under, a program with no matching profile is an error
            // rather than a write to the global profile.
            if (createProfileName is null) throw new InvalidOperationException($"{target.DisplayName} has no NVIDIA profile.");
            profile = drs.CreateProfile(createProfileName);
            // The new profile's entry is the full path when OwnProfile is set, otherwise the
            // display name, which is the friendly name in both cases.
            drs.AddApplication(profile, target.OwnProfile ? target.Program! : target.DisplayName, target.DisplayName);
            created = createProfileName;
        }
        // The value reaches the driver's stored database only through the Save that follows; the
        // session is destroyed when it is disposed.
        drs.SetDword(profile, settingId, value);
        drs.Save();
        return created;
    }

    /// <summary>
    /// Session.DeleteSetting accepts SettingNotFound, so deleting a value the profile doesn't hold,
    /// or deleting it twice, succeeds.
    /// </summary>
    public void DeleteSetting(DrsTarget target, uint settingId)
    {
        using var drs = Session.Open();
        var profile = target.IsGlobal ? drs.BaseProfile() : drs.FindApplication(target.Program!)?.Profile;
        // No profile means nothing is set for the program.
        if (profile is null) return;
        drs.DeleteSetting(profile.Value, settingId);
        drs.Save();
    }

    /// <summary>
    /// Returns true only when the named profile existed and was deleted and saved; false leaves the
    /// database untouched.
    /// </summary>
    public bool DeleteCreatedProfile(string profileName, string program)
    {
        using var drs = Session.Open();
        if (drs.FindProfile(profileName) is not { } profile) return false;
        // A profile that the user has since given other programs too is theirs now, and stays.
        if (drs.Applications(profile, drs.ProfileInfo(profile).Apps).Any(a => !string.Equals(a, program, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(a, DrsTarget.FileNameOf(program), StringComparison.OrdinalIgnoreCase)))
            return false;
        // Reached when every entry is the program's full path or its bare file name, or the
        // profile has no entries at all.
        drs.DeleteProfile(profile);
        drs.Save();
        return true;
    }

    public string BackUpProfiles()
    {
        // Both folders are created before the driver is asked to write the file there.
        DataDirectory.CreateRootIfMissing(paths);
        Directory.CreateDirectory(paths.NvidiaProfileBackups.Value);
        // The name carries the UTC time to the second, so two backups within one second get the
        // same name.
        var file = paths.NvidiaProfileBackups.Append(string.Create(CultureInfo.InvariantCulture, $"profiles-{time.GetUtcNow():yyyyMMdd-HHmmss}.nip")).Value;
        using var drs = Session.Open();
        drs.SaveTo(file);
        return file;
    }

    /// <summary>One open, loaded session on the driver's settings database.</summary>
    private sealed class Session : IDisposable
    {
        // Structure sizes (nvapi.h): NvAPI_UnicodeString is 2048 UTF-16 units; a version is the size
        // with the structure's version number in the high word.
        private const int TextUnits = 2048, TextBytes = TextUnits * 2;
        /// <summary>
        /// Each method allocates exactly one zero-filled buffer of these sizes, so every field it
        /// doesn't write is zero.
        /// </summary>
        private const int SettingSize = 12320, ProfileSize = 4116, ApplicationSize = 12296;
        /// <summary>
        /// Example: ProfileVersion is 4116 | 65536 = 69652 (0x11014). Each method writes its
        /// version into the first word of its buffer before the call.
        /// </summary>
        private const uint SettingVersion = SettingSize | (1 << 16), ProfileVersion = ProfileSize | (1 << 16), ApplicationVersion = ApplicationSize | (1 << 16);

        /// <summary>
        /// Shared by every session. Lazy runs Load once and, in its default mode, also caches an
        /// exception from Load, so a failed load is rethrown on later calls without a retry.
        /// </summary>
        private static readonly Lazy<nint> QueryInterface = new(Load);

        private Session(nint handle) => Handle = handle;

        public nint Handle { get; }

        public static Session Open()
        {
            nint handle;
            // The session-creation call writes the handle; a non-Ok status throws before any
            // Session exists, so there is nothing to destroy.
            if (((delegate* unmanaged[Cdecl]<nint*, int>)Function(0x0694D52E))(&handle) is var rc and not Ok)
                throw new InvalidOperationException($"NVIDIA's driver settings couldn't be opened (NVAPI {rc}).");
            var session = new Session(handle);
            try
            {
                // If loading fails, the new session is destroyed before rethrowing, because the
                // caller never receives an object to dispose.
                session.Check(session.Call(0x375DBD6B), "LoadSettings");
            }
            catch
            {
                session.Dispose();
                throw;
            }
            return session;
        }

        public nint BaseProfile()
        {
            nint profile;
            Check(((delegate* unmanaged[Cdecl]<nint, nint*, int>)Function(0xDA8466A0))(Handle, &profile), "GetBaseProfile");
            return profile;
        }

        /// <summary>The profile the driver uses for the program, and the application entry that matched it; null when none.</summary>
        public (nint Profile, string Application)? FindApplication(string program)
        {
            nint profile;
            var application = new byte[ApplicationSize];
            var name = Text(program);
            fixed (byte* app = application)
            fixed (char* text = name)
            {
                *(uint*)app = ApplicationVersion;
                var rc = ((delegate* unmanaged[Cdecl]<nint, char*, nint*, byte*, int>)Function(0xEEE566B2))(Handle, text, &profile, app);
                // ExecutableNotFound means no profile claims the program, which the callers treat
                // as "use the global profile" or "nothing set".
                if (rc == ExecutableNotFound) return null;
                Check(rc, "FindApplicationByName");
                // The buffer now holds the entry that matched; its name starts at byte 8 and is
                // what SetDword compares with a program path.
                return (profile, Read(app + 8));
            }
        }

        public nint? FindProfile(string name)
        {
            nint profile;
            var text = Text(name);
            fixed (char* chars = text)
            {
                var rc = ((delegate* unmanaged[Cdecl]<nint, char*, nint*, int>)Function(0x7E4A9A0B))(Handle, chars, &profile);
                // A missing profile is null rather than an error, which lets DeleteCreatedProfile
                // return false.
                if (rc == ProfileNotFound) return null;
                Check(rc, "FindProfileByName");
                return profile;
            }
        }

        public IReadOnlyList<nint> Profiles()
        {
            var profiles = new List<nint>();
            // Asks for index 0, 1, 2 and so on until EndEnumeration; any other failing status
            // throws, and the handles gathered so far are dropped.
            for (uint i = 0; ; i++)
            {
                nint profile;
                var rc = ((delegate* unmanaged[Cdecl]<nint, uint, nint*, int>)Function(0xBC371EE0))(Handle, i, &profile);
                if (rc == EndEnumeration) return profiles;
                Check(rc, "EnumProfiles");
                profiles.Add(profile);
            }
        }

        public (string Name, bool Predefined, uint Apps) ProfileInfo(nint profile)
        {
            var info = new byte[ProfileSize];
            fixed (byte* p = info)
            {
                *(uint*)p = ProfileVersion;
                Check(((delegate* unmanaged[Cdecl]<nint, nint, byte*, int>)Function(0x61CD6FD6))(Handle, profile, p), "GetProfileInfo");
                // After the version word, the name fills bytes 4 to 4099 (2048 UTF-16 units). The
                // words at 4104 and 4108 follow it: a non-zero first word marks a predefined
                // profile, and the second is the application count.
                return (Read(p + 4), *(uint*)(p + 4104) != 0, *(uint*)(p + 4108));
            }
        }

        public IReadOnlyList<string> Applications(nint profile, uint count)
        {
            // An empty profile skips the call, since it would need a zero-length buffer.
            if (count == 0) return [];
            var apps = new byte[ApplicationSize * count];
            fixed (byte* p = apps)
            {
                // Every slot needs its version word, because the driver fills the structures in
                // place; for example, a count of 3 makes a 36888-byte buffer.
                for (var i = 0; i < count; i++) *(uint*)(p + i * ApplicationSize) = ApplicationVersion;
                // Goes in as the capacity and comes back as how many entries were written, which
                // bounds the loop below. Enumeration starts at index 0.
                var read = count;
                Check(((delegate* unmanaged[Cdecl]<nint, nint, uint, uint*, byte*, int>)Function(0x7FA2173A))(Handle, profile, 0, &read, p), "EnumApplications");
                var names = new List<string>();
                for (var i = 0; i < read; i++) names.Add(Read(p + i * ApplicationSize + 8));
                return names;
            }
        }

        /// <summary>The setting as the profile resolves it; null when it isn't set anywhere.</summary>
        public (uint Location, uint Value, bool IsCurrentPredefined, uint? Predefined)? Setting(nint profile, uint settingId)
        {
            var setting = new byte[SettingSize];
            fixed (byte* p = setting)
            {
                *(uint*)p = SettingVersion;
                var rc = ((delegate* unmanaged[Cdecl]<nint, nint, uint, byte*, int>)Function(0x73BF8338))(Handle, profile, settingId, p);
                // A setting found nowhere becomes null, which Reading reports as
                // DrsLocation.Default with no value.
                if (rc == SettingNotFound) return null;
                Check(rc, "GetSetting");
                // The preset value is taken only when its flag word is non-zero; otherwise
                // Predefined stays null.
                return (*(uint*)(p + 4108), *(uint*)(p + 8220), *(uint*)(p + 4112) != 0, *(uint*)(p + 4116) != 0 ? *(uint*)(p + 4120) : null);
            }
        }

        public DrsReading Reading(nint profile, uint settingId)
        {
            // The reading carries the profile's name and predefined flag whether or not the
            // setting is found.
            var info = ProfileInfo(profile);
            return Setting(profile, settingId) is { } s
                ? new DrsReading(true, info.Name, info.Predefined, (DrsLocation)s.Location, s.Value, s.IsCurrentPredefined, s.Predefined)
                : new DrsReading(true, info.Name, info.Predefined, DrsLocation.Default, null, false, null);
        }

        public void SetDword(nint profile, uint settingId, uint value)
        {
            var setting = new byte[SettingSize];
            fixed (byte* p = setting)
            {
                // A DWORD setting is type 0; the value is the current-value union's first word.
                *(uint*)p = SettingVersion;
                *(uint*)(p + 4100) = settingId;
                *(uint*)(p + 8220) = value;
                // Only the version, the ID and the value are written; the zero-filled buffer
                // supplies every other field, the name included.
                Check(((delegate* unmanaged[Cdecl]<nint, nint, byte*, int>)Function(0x577DD202))(Handle, profile, p), "SetSetting");
            }
        }

        public nint CreateProfile(string name)
        {
            var info = new byte[ProfileSize];
            nint profile;
            fixed (byte* p = info)
            {
                *(uint*)p = ProfileVersion;
                // At most 2047 units are written, so the name field always ends in a zero unit.
                Write(p + 4, name);
                // For GeForce, Quadro and NVS cards alike.
                *(uint*)(p + 4100) = 0x7;
                Check(((delegate* unmanaged[Cdecl]<nint, byte*, nint*, int>)Function(0xCC176068))(Handle, p, &profile), "CreateProfile");
            }
            return profile;
        }

        public void AddApplication(nint profile, string application, string friendlyName)
        {
            var app = new byte[ApplicationSize];
            fixed (byte* p = app)
            {
                *(uint*)p = ApplicationVersion;
                // The application name starts at byte 8, and the friendly name starts right after
                // its 4096-byte field, at 4104.
                Write(p + 8, application);
                Write(p + 8 + TextBytes, friendlyName);
                Check(((delegate* unmanaged[Cdecl]<nint, nint, byte*, int>)Function(0x4347A9DE))(Handle, profile, p), "CreateApplication");
            }
        }

        /// <summary>Removes the profile's own value; one that isn't set is already gone.</summary>
        public void DeleteSetting(nint profile, uint settingId) =>
            Check(((delegate* unmanaged[Cdecl]<nint, nint, uint, int>)Function(0xE4A26362))(Handle, profile, settingId), "DeleteProfileSetting", SettingNotFound);

        public void DeleteProfile(nint profile) =>
            Check(((delegate* unmanaged[Cdecl]<nint, nint, int>)Function(0x17093206))(Handle, profile), "DeleteProfile");

        public void SaveTo(string file)
        {
            fixed (char* text = Text(file))
                Check(((delegate* unmanaged[Cdecl]<nint, char*, int>)Function(0x2BE25DF8))(Handle, text), "SaveSettingsToFile");
        }

        public void Save() => Check(Call(0xFCBC7E14), "SaveSettings");

        /// <summary>
        /// The shared shape of the calls that take only the session handle.
        /// </summary>
        private int Call(uint id) => ((delegate* unmanaged[Cdecl]<nint, int>)Function(id))(Handle);

        /// <param name="allowed">A status that counts as done, such as "not found" for a delete.</param>
        public void Check(int status, string call, int allowed = Ok)
        {
            // Example: DeleteSetting passes SettingNotFound (-160) as allowed, so that status
            // returns quietly, while ProfileNotFound (-163) still throws.
            if (status != Ok && status != allowed)
                throw new InvalidOperationException($"NVIDIA's driver refused {call} (NVAPI {status}).");
        }

        /// <summary>
        /// The status is ignored, so the driver's answer can't make Dispose throw.
        /// </summary>
        public void Dispose() => Call(0xDAD9CFF8);

        /// <summary>A name as NVAPI takes it: a full-size UTF-16 buffer, cut to fit.</summary>
        public static string Text(string value) => (value.Length < TextUnits ? value : value[..(TextUnits - 1)]).PadRight(TextUnits, '\0');

        /// <summary>
        /// Reads up to the first zero unit; the zero-filled buffers and Write's 2047-unit limit
        /// keep one inside the field.
        /// </summary>
        private static string Read(byte* text) => new((char*)text);

        /// <summary>
        /// Example: a 3000-character name is cut to 2047 units by Text, which encode to 4094 bytes,
        /// and the field's last two bytes stay zero.
        /// </summary>
        private static void Write(byte* target, string value) => Encoding.Unicode.GetBytes(Text(value).AsSpan(0, TextUnits - 1), new Span<byte>(target, TextBytes));

        private static nint Function(uint id)
        {
            // Each NVAPI entry is found by passing its numeric ID to nvapi_QueryInterface; 0 back
            // means this driver has no such entry.
            var function = ((delegate* unmanaged[Cdecl]<uint, nint>)QueryInterface.Value)(id);
            return function != 0 ? function : throw new InvalidOperationException("This NVIDIA driver doesn't offer its profile settings.");
        }

        /// <summary>Loads and starts NVAPI once; it is only there with an NVIDIA driver.</summary>
        private static nint Load()
        {
            // Only System32 is searched, and a 32-bit process loads nvapi.dll instead of
            // nvapi64.dll.
            if (!NativeLibrary.TryLoad(Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll", typeof(Session).Assembly, DllImportSearchPath.System32, out var library))
                throw new InvalidOperationException("No NVIDIA driver was found.");
            var query = NativeLibrary.GetExport(library, "nvapi_QueryInterface");
            // The entry found first must run and return Ok before any other entry is used. Only
            // the query function is kept; the library handle isn't stored.
            var initialize = ((delegate* unmanaged[Cdecl]<uint, nint>)query)(0x0150E828);
            if (initialize == 0 || ((delegate* unmanaged[Cdecl]<int>)initialize)() is var rc and not Ok)
                throw new InvalidOperationException("The NVIDIA driver didn't start its settings interface.");
            return query;
        }
    }
}
