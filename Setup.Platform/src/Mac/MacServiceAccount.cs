/*
 * Manages the hidden macOS account a launchd job runs as, by running dscl and id as child
 * processes and reading their exit codes and output. Ensure is the main path: it returns the ids
 * of an existing user unchanged, and otherwise reads every uid and gid in use, reuses or creates a
 * group of the same name, then creates the user record attribute by attribute. Every public entry
 * point checks the name with ValidateName before any command runs. A non-zero exit from a command
 * that changes a record throws an InvalidOperationException carrying dscl's stderr.
 */
using System.Globalization;

namespace Setup.Platform.Mac;

/// <summary>
/// Creates, reads and removes the hidden macOS account a launchd job runs as, through
/// <c>dscl</c>. New accounts get a uid/gid in <see cref="MinId"/>..<see cref="MaxId"/>, no shell,
/// no home and no password.
/// </summary>
public static class MacServiceAccount
{
    /// <summary>
    /// The inclusive range that FirstFree searches for a new uid or gid, giving 200 candidates.
    /// </summary>
    public const int MinId = 300;
    public const int MaxId = 499;

    private const string Dscl = "/usr/bin/dscl";
    private const string IdTool = "/usr/bin/id";
    private const string RealName = "Lorsalin service";

    /// <summary>
    /// The user counts as present when dscl can read its UniqueID attribute; any non-zero exit
    /// means absent.
    /// </summary>
    public static bool Exists(string name)
    {
        ValidateName(name);
        var (exitCode, _, _) = MacCommand.Run(Dscl, new[] { ".", "-read", "/Users/" + name, "UniqueID" }, 15000);
        return exitCode == 0;
    }

    /// <summary>
    /// Makes sure the account exists and returns its uid and gid. An existing user is left
    /// untouched; an existing group of the same name is reused as the primary group.
    /// </summary>
    public static (int Uid, int Gid) Ensure(string name, Action<string>? log = null)
    {
        ValidateName(name);

        if (Exists(name))
        {
            // An existing user's ids come from id rather than dscl, and none of its attributes are
            // rewritten.
            var existing = ReadIds(name);
            log?.Invoke($"[account] macOS user '{name}' already exists (uid={existing.Uid} gid={existing.Gid}) — not modified");
            return existing;
        }

        // Both id spaces are read up front so that one number can be picked that is free as a uid
        // and as a gid.
        HashSet<int> usedUids = ReadUsedIds("/Users", "UniqueID");
        HashSet<int> usedGids = ReadUsedIds("/Groups", "PrimaryGroupID");

        int gid;
        var (groupExit, _, _) = MacCommand.Run(Dscl, new[] { ".", "-read", "/Groups/" + name, "PrimaryGroupID" }, 15000);
        if (groupExit == 0)
        {
            gid = ReadGroupId(name);
            log?.Invoke($"[account] macOS group '{name}' already exists (gid={gid}) — reused as primary group");
        }
        else
        {
            // The new gid is added to the used set so that the uid chosen below can never collide
            // with it.
            gid = FirstFree(usedUids, usedGids, name);
            usedGids.Add(gid);
            string groupPath = "/Groups/" + name;
            DsclOrThrow(log, "-create", groupPath);
            DsclOrThrow(log, "-create", groupPath, "PrimaryGroupID", gid.ToString(CultureInfo.InvariantCulture));
            DsclOrThrow(log, "-create", groupPath, "RealName", RealName);
            DsclOrThrow(log, "-create", groupPath, "Password", "*");
            log?.Invoke($"[account] created macOS group '{name}' gid={gid}");
        }

        // The uid mirrors the gid when possible. A new group always qualifies, because FirstFree
        // chose an id free in both spaces, so gid 302 gives uid 302. A reused group with gid 450
        // that is not a uid also gives uid 450, but a reused gid of 20, outside the range, falls
        // through to FirstFree.
        int uid = !usedUids.Contains(gid) && gid >= MinId && gid <= MaxId
            ? gid
            : FirstFree(usedUids, usedGids, name);

        string userPath = "/Users/" + name;
        // The bare record must exist before the attribute writes that follow.
        DsclOrThrow(log, "-create", userPath);
        DsclOrThrow(log, "-create", userPath, "UniqueID", uid.ToString(CultureInfo.InvariantCulture));
        DsclOrThrow(log, "-create", userPath, "PrimaryGroupID", gid.ToString(CultureInfo.InvariantCulture));
        DsclOrThrow(log, "-create", userPath, "UserShell", "/usr/bin/false");
        DsclOrThrow(log, "-create", userPath, "NFSHomeDirectory", "/var/empty");
        DsclOrThrow(log, "-create", userPath, "RealName", RealName);
        DsclOrThrow(log, "-create", userPath, "IsHidden", "1");
        DsclOrThrow(log, "-create", userPath, "Password", "*");
        // The group of the same name exists at this point on both branches, whether it was reused
        // or just created.
        DsclOrThrow(log, "-append", "/Groups/" + name, "GroupMembership", name);
        log?.Invoke($"[account] created macOS service user '{name}' uid={uid} gid={gid} shell=/usr/bin/false home=/var/empty hidden=1");

        return (uid, gid);
    }

    /// <summary>Deletes the user and the group of that name, skipping whichever is absent.</summary>
    public static void Remove(string name, Action<string>? log)
    {
        ValidateName(name);

        // Users are handled before groups, and a record that dscl cannot read is skipped rather
        // than treated as an error.
        foreach (string recordPath in new[] { "/Users/" + name, "/Groups/" + name })
        {
            var (exitCode, _, _) = MacCommand.Run(Dscl, new[] { ".", "-read", recordPath }, 15000);
            if (exitCode != 0)
            {
                log?.Invoke($"[account] {recordPath} not present — nothing to remove");
                continue;
            }

            DsclOrThrow(log, "-delete", recordPath);
            log?.Invoke($"[account] removed {recordPath}");
        }
    }

    public static string ReadPrimaryGroupName(string user)
    {
        ValidateName(user);

        // An empty output is rejected just like a failed exit, so callers never receive an empty
        // group name.
        var (exitCode, stdOut, stdErr) = MacCommand.Run(IdTool, new[] { "-gn", user }, 15000);
        string groupName = stdOut.Trim();
        if (exitCode != 0 || groupName.Length == 0)
        {
            throw new InvalidOperationException(
                $"Could not read the primary group of '{user}' (id -gn exit={exitCode}): {stdErr.Trim()}");
        }
        return groupName;
    }

    private static (int Uid, int Gid) ReadIds(string name)
    {
        var (uidExit, uidOut, uidErr) = MacCommand.Run(IdTool, new[] { "-u", name }, 15000);
        var (gidExit, gidOut, gidErr) = MacCommand.Run(IdTool, new[] { "-g", name }, 15000);

        // Both commands must succeed and both outputs must parse as integers, otherwise the two
        // stderr texts are combined into the exception message.
        if (uidExit != 0 || gidExit != 0
            || !int.TryParse(uidOut.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int uid)
            || !int.TryParse(gidOut.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int gid))
        {
            throw new InvalidOperationException(
                $"Could not read uid/gid of existing user '{name}': {uidErr.Trim()} {gidErr.Trim()}".Trim());
        }
        return (uid, gid);
    }

    private static int ReadGroupId(string name)
    {
        var (exitCode, stdOut, stdErr) = MacCommand.Run(Dscl, new[] { ".", "-read", "/Groups/" + name, "PrimaryGroupID" }, 15000);
        string line = stdOut.Trim();
        // Only the text after the first colon is parsed, so an output line such as
        // "PrimaryGroupID: 450" yields 450.
        int colon = line.IndexOf(':');
        if (exitCode != 0 || colon < 0
            || !int.TryParse(line.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int gid))
        {
            throw new InvalidOperationException(
                $"Could not read PrimaryGroupID of existing group '{name}' (exit={exitCode}): {stdErr.Trim()}");
        }
        return gid;
    }

    private static HashSet<int> ReadUsedIds(string node, string attribute)
    {
        var (exitCode, stdOut, stdErr) = MacCommand.Run(Dscl, new[] { ".", "-list", node, attribute }, 30000);
        // A failed listing throws rather than returning an empty set, which would otherwise let
        // FirstFree hand out an id that is already in use.
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                $"dscl . -list {node} {attribute} failed ({exitCode}): {stdErr.Trim()} — refusing to pick an id blind.");
        }
        return ParseIdListing(stdOut);
    }

    /// <summary>
    /// Collects every numeric value after the first column of a <c>dscl . -list</c> listing.
    /// </summary>
    public static HashSet<int> ParseIdListing(string? listing)
    {
        var ids = new HashSet<int>();
        foreach (string line in (listing ?? string.Empty).Split('\n'))
        {
            // The first column is the record name. A line such as "daemon 1" adds 1, while a line
            // with no id column is skipped, as is any non-numeric token.
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                continue;
            }

            for (int i = 1; i < parts.Length; i++)
            {
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    ids.Add(id);
                }
            }
        }
        return ids;
    }

    /// <summary>The lowest id in range that is free as both a uid and a gid.</summary>
    public static int FirstFree(ISet<int> usedUids, ISet<int> usedGids, string forName = "")
    {
        // The search is ascending, so with uids {300, 301} and gids {300} it returns 302. The
        // exception below is thrown only when all 200 ids are taken in one space or the other.
        for (int id = MinId; id <= MaxId; id++)
        {
            if (!usedUids.Contains(id) && !usedGids.Contains(id))
            {
                return id;
            }
        }

        throw new InvalidOperationException(
            $"No id in {MinId}-{MaxId} is free in both the user and group id spaces" +
            (forName.Length > 0 ? $" for service account '{forName}'" : string.Empty) +
            ". Free one, or pass an existing account with --service-user.");
    }

    private static void DsclOrThrow(Action<string>? log, params string[] args)
    {
        // Every call targets the local node ".", which is prepended here so that callers pass only
        // the verb and its operands.
        var fullArgs = new string[args.Length + 1];
        fullArgs[0] = ".";
        Array.Copy(args, 0, fullArgs, 1, args.Length);

        var (exitCode, _, stdErr) = MacCommand.Run(Dscl, fullArgs, 30000);
        log?.Invoke($"[exec] {MacCommand.Describe(Dscl, fullArgs)} -> exit={exitCode}" +
                    $"{(string.IsNullOrWhiteSpace(stdErr) ? "" : " stderr=" + stdErr.Trim())}");
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                $"{MacCommand.Describe(Dscl, fullArgs)} failed ({exitCode}): {stdErr.Trim()}");
        }
    }

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Account name is required.", nameof(name));
        }

        // Only ASCII letters, digits, '_', '-' and '.' pass, so a name containing '/' or a space
        // never reaches a "/Users/" or "/Groups/" record path.
        foreach (char ch in name)
        {
            bool allowed = (ch >= 'a' && ch <= 'z')
                || (ch >= 'A' && ch <= 'Z')
                || (ch >= '0' && ch <= '9')
                || ch == '_' || ch == '-' || ch == '.';
            if (!allowed)
            {
                throw new ArgumentException(
                    $"Account name '{name}' contains '{ch}'; allowed: [A-Za-z0-9._-].", nameof(name));
            }
        }
    }
}
