using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;

namespace SoulstoneCoop.Ui;

/// <summary>
/// The co-op texts by key, with named placeholders: <c>T("st.group", ("n", 2), ("max", 4))</c> fills
/// "{n}" and "{max}" in the key's text.
///
/// <see cref="Msg"/> keeps a text unrendered, as its key and arguments, so a notice or an error can be
/// shown later in whatever language is current (<see cref="Show"/>), written to the log in English
/// (<see cref="Plain"/>), or sent to a partner who renders it in their own language. An argument may
/// itself be such a message, and plain text passes through Show and Plain untouched.
/// </summary>
public static class Loc
{
    /// <summary>The languages the co-op texts are written in; <see cref="Codes"/> holds their codes.</summary>
    public enum Language { En }

    public static readonly string[] Codes = { "en" };

    /// <summary>The language the texts are shown in: the game's language when there are texts for it, else English.</summary>
    public static Language Current { get; private set; } = Language.En;

    /// <summary>
    /// Goes up each time the game's language changes, so texts and fonts that were set once are set
    /// again. Starts at 0.
    /// </summary>
    public static int Version { get; private set; }

    /// <summary>The game's language code last seen; null until the first Tick.</summary>
    private static string _gameCode;
    private static readonly HashSet<string> MissingLogged = new();

    // A message is Start, the key, then per argument Arg + name + Eq + value, and End. The values of
    // nested messages carry their own Start..End, so only separators at depth 1 belong to this one.
    private const char Start = '\u0001', Arg = '\u0002', Eq = '\u0003', End = '\u0004';

    /// <summary>Rich-text tags of the UI texts, taken out of log lines and combat texts.</summary>
    private static readonly Regex Markup = new(
        @"</?(b|i|u|s|color|size|alpha|mark|sub|sup|font|voffset|sprite|link|nobr|noparse|style|cspace|mspace|indent|align|lowercase|uppercase|smallcaps)(=[^<>]*)?>",
        RegexOptions.IgnoreCase);

    /// <summary>Follows the game's language, once a frame.</summary>
    public static void Tick()
    {
        string code;
        try { code = LocalizationManager.CurrentLanguageCode ?? ""; }
        catch { code = ""; }
        if (code == _gameCode) return;
        _gameCode = code;
        Current = Pick(code);
        Version++;
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][loc] Game language '{code}': co-op texts in {Codes[(int)Current]} (version {Version}).");
    }

    /// <summary>"pt-BR" finds "pt"; a language with no texts gets English.</summary>
    private static Language Pick(string code)
    {
        for (int i = 0; i < Codes.Length; i++)
            if (code.StartsWith(Codes[i], StringComparison.OrdinalIgnoreCase))
                return (Language)i;
        return Language.En;
    }

    /// <summary>The key's text in the current language, placeholders filled.</summary>
    public static string T(string key, params (string Name, object Value)[] args) => Render(key, args, Current);

    /// <summary>The key's text in English, placeholders filled: for log lines.</summary>
    public static string En(string key, params (string Name, object Value)[] args) => Render(key, args, Language.En);

    /// <summary>
    /// The key and its arguments, unrendered (see the class notes). Non-text values are stored as
    /// invariant text, so 1.5 reads the same on every machine.
    /// </summary>
    public static string Msg(string key, params (string Name, object Value)[] args)
    {
        var sb = new StringBuilder();
        sb.Append(Start).Append(key);
        foreach (var (name, value) in args)
            sb.Append(Arg).Append(name).Append(Eq).Append(Text(value));
        return sb.Append(End).ToString();
    }

    /// <summary>Every message inside <paramref name="msg"/> rendered in the current language.</summary>
    public static string Show(string msg) => msg == null ? null : Expand(msg, Current);

    /// <summary>The English form without markup, for the log.</summary>
    public static string Plain(string msg) => msg == null ? null : Markup.Replace(Expand(msg, Language.En), "");

    /// <summary>
    /// A floating combat text: no markup, and when the current language's text is longer than
    /// <paramref name="maxChars"/> the English one is used if that fits. The caller still cuts it.
    /// </summary>
    public static string Float(string key, int maxChars, params (string Name, object Value)[] args)
    {
        string text = Markup.Replace(T(key, args), "");
        if (text.Length > maxChars)
        {
            string english = Markup.Replace(En(key, args), "");
            if (english.Length <= maxChars) text = english;
        }
        return text;
    }

    /// <summary>
    /// Logs the characters of the current language's texts that <paramref name="font"/> can't
    /// draw (its fallbacks included), so missing letters show in the log instead of as boxes.
    /// </summary>
    public static void CheckGlyphs(TMP_FontAsset font, string what)
    {
        if (font == null) return;
        var missing = new SortedSet<char>();
        foreach (var text in Texts(Current).Values)
            foreach (char c in text)
                if (!char.IsWhiteSpace(c) && !char.IsControl(c) && !font.HasCharacter(c, true, false))
                    missing.Add(c);
        if (missing.Count == 0) return;
        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][loc] Font {font.name} ({what}) can't draw {missing.Count} character(s) of the {Codes[(int)Current]} texts: {string.Concat(missing)}");
    }

    private static string Text(object value) =>
        value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    private static string Render(string key, (string Name, object Value)[] args, Language lang)
    {
        string text = Lookup(key, lang);
        if (args == null) return text;
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", Expand(Text(value), lang));
        return text;
    }

    /// <summary>A missing key shows as itself and is logged once.</summary>
    private static string Lookup(string key, Language lang)
    {
        if (Texts(lang).TryGetValue(key, out var text) || English.TryGetValue(key, out text)) return text;
        if (MissingLogged.Add(key)) Plugin.StaticLog.LogWarning($"[SoulstoneCoop][loc] No text for key '{key}'.");
        return key;
    }

    private static Dictionary<string, string> Texts(Language lang) => English;

    /// <summary>Renders every message found in <paramref name="s"/>; the text around them is kept.</summary>
    private static string Expand(string s, Language lang)
    {
        int open = s.IndexOf(Start);
        if (open < 0) return s;
        var sb = new StringBuilder();
        int i = 0;
        while (open >= 0)
        {
            int close = Close(s, open);
            // A message cut short is left as it came.
            if (close < 0) break;
            sb.Append(s, i, open - i).Append(RenderMsg(s.Substring(open + 1, close - open - 1), lang));
            i = close + 1;
            open = s.IndexOf(Start, i);
        }
        return sb.Append(s, i, s.Length - i).ToString();
    }

    /// <summary>Index of the End that closes the message opened at <paramref name="open"/>, or -1.</summary>
    private static int Close(string s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Length; i++)
        {
            if (s[i] == Start) depth++;
            else if (s[i] == End && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>The inside of one message: the key, then its arguments split at depth 0.</summary>
    private static string RenderMsg(string body, Language lang)
    {
        var parts = new List<string>();
        int depth = 0, from = 0;
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (c == Start) depth++;
            else if (c == End) depth--;
            else if (c == Arg && depth == 0) { parts.Add(body.Substring(from, i - from)); from = i + 1; }
        }
        parts.Add(body.Substring(from));
        var args = new (string, object)[parts.Count - 1];
        for (int k = 1; k < parts.Count; k++)
        {
            int eq = parts[k].IndexOf(Eq);
            args[k - 1] = eq < 0 ? (parts[k], "") : (parts[k].Substring(0, eq), parts[k].Substring(eq + 1));
        }
        return Render(parts[0], args, lang);
    }

    // ---------- texts ----------

    private static readonly Dictionary<string, string> English = new()
    {
        // banner
        ["bn.choosing"] = "Choosing a level-up: {names}",
        ["bn.cutscene"] = "Waiting for the cutscene: {names}",
        ["bn.levelup"] = "Level-up hidden ({n} waiting) - press Tab to show it",
        ["bn.levelup_pad"] = "Level-up hidden ({n} waiting) - D-pad down to show it",
        ["bn.levelup_pad_hint"] = "Level-up: D-pad left/right to choose, {ok} or D-pad up to pick, D-pad down to hide",
        ["bn.levelup_wait"] = "Waiting for a level-up: {names}",
        ["bn.loading"] = "Waiting for {names} to finish loading...",
        ["bn.pause_menu"] = "In the pause menu: {names}",
        ["bn.paused"] = "Paused by {names}",
        ["bn.paused_host"] = "Paused by {names} - F4 lifts it",
        ["bn.unstable"] = "Unstable connection: nothing from {names} for {s}s",

        // floating texts (short: combat text)
        ["float.down"] = "DOWN",
        ["float.revive"] = "Revive {pct}%",
        ["float.revived"] = "REVIVED",

        // names and lists
        ["list.and"] = "{a} and {b}",
        ["list.more"] = "{a} and {n} more",
        ["name.group"] = "The group",
        ["name.host"] = "Host",
        ["name.partner"] = "Your partner",
        ["name.partner_lc"] = "your partner",
        ["name.player"] = "Player {n}",

        // connection
        ["net.bad_key"] = "Not a co-op session (wrong connection key).",
        ["net.full"] = "The session is full ({max} players).",
        ["net.has_partner"] = "The host already has a partner.",
        ["net.host_left"] = "The host closed the session.",
        ["net.host_left_lobby"] = "The host left the Steam lobby.",
        ["net.host_quit"] = "The host left.",
        ["net.lost"] = "Connection lost ({why}).",
        ["net.lost_timeout"] = "Connection lost: no answer for too long.",
        ["net.no_reply_steam"] = "The host didn't answer over Steam.",
        ["net.not_member"] = "Not a member of the host's Steam lobby.",
        ["net.old"] = "an older version",
        ["net.partner_left"] = "The player left.",
        ["net.partner_left_lobby"] = "The player left the Steam lobby.",
        ["net.peer_closed"] = "The other side closed the connection.",
        ["net.port_busy"] = "Port {port} is in use - is another game already hosting?",
        ["net.proto"] = "Incompatible Steam connection (different transport version).",
        ["net.refused"] = "The host refused the connection.",
        ["net.refused_client"] = "A player with {v} was refused (you have {mine}).",
        ["net.steam_unreachable"] = "The host can't be reached over Steam.",
        ["net.version"] = "Different mod versions: the host has {host}, you have {you}.",
        ["netsim.desc"] = "{lat} ms latency, +/-{jit} ms jitter, {loss}% loss",

        // notices
        ["nt.arrived"] = "{name} connected mid-run - sending them into the run.",
        ["nt.cant_follow_home"] = "Can't follow the host ({reason}): taking the Home portal.",
        ["nt.cant_join_run"] = "Can't join the host's run: {reason}.",
        ["nt.cant_restart"] = "Can't follow the host's restart: {reason}.",
        ["nt.clipboard_empty"] = "The clipboard is empty.",
        ["nt.code_copied"] = "Lobby code copied - send it to your friends.",
        ["nt.connected"] = "{name} connected.",
        ["nt.connecting_host"] = "Still connecting to the host...",
        ["nt.copy_failed"] = "Couldn't copy to the clipboard.",
        ["nt.crusade_menu"] = "In Crusade, restart from the menu.",
        ["nt.eggs_carried"] = "Eggs carried: {n}/{max}",
        ["nt.eggs_delivered"] = "Eggs delivered: {n}/{total}",
        ["nt.host_left_ending"] = "The host left: the run ends in a moment.",
        ["nt.host_left_pause"] = "The host left: the run ends once you close the pause menu.",
        ["nt.host_left_pick"] = "The host left: the run ends once you've made your pick.",
        ["nt.host_left_portal"] = "The host left: the portal is open - take it to finish the run.",
        ["nt.host_left_surrender"] = "The host left: play on, or surrender from the pause menu to end the run.",
        ["nt.host_other_portal"] = "A portal was already taken here - can't follow the host's.",
        ["nt.host_unpaused"] = "The host unpaused the game for the others - you stay paused alone.",
        ["nt.joined_group"] = "{name} joined the group.",
        ["nt.left"] = "{name} left.",
        ["nt.left_alone"] = "{name} left - you play on alone.",
        ["nt.not_back"] = "Wait: {names} not back in the menu yet.",
        ["nt.portal_calling"] = "Asking the host to take the {portal}...",
        ["nt.portal_cant_take"] = "{others} can't follow you through the {portal}: the next map is unknown.",
        ["nt.portal_debug"] = "No portal yet: F5 works once the portal is open.",
        ["nt.portal_follow"] = "Following the host through the {portal}.",
        ["nt.portal_follow_failed"] = "Couldn't follow the host's portal.",
        ["nt.portal_going"] = "{others} will follow you through the {portal} to {map}.",
        ["nt.quit"] = "{name} left the group.",
        ["nt.reconnect_failed"] = "Couldn't reconnect to the host.",
        ["nt.reconnected"] = "Reconnected to the host.",
        ["nt.reconnecting"] = "Lost the host - reconnecting ({s}s left)...",
        ["nt.refused_run"] = "{name} couldn't join the run: {reason}.",
        ["nt.restart_host_only"] = "Only the host can restart the run.",
        ["nt.rune_on"] = "Rune lit: {n}/{total}",
        ["nt.still_loading"] = "Wait: {names} still loading.",
        ["nt.task_done"] = "Task done!",
        ["nt.task_failed"] = "Task failed.",
        ["nt.task_started"] = "Task started.",
        ["nt.titan_blood_out"] = "The titan's blood is out!",
        ["nt.titan_choice_asked"] = "Asking the host to open the titan choice...",
        ["nt.titan_choice_by"] = "{name} opened the titan choice.",
        ["nt.titan_choosing"] = "The host is choosing the titan...",
        ["nt.titan_going"] = "Going to {map}.",
        ["nt.titan_host_only"] = "Only the host can reroll.",
        ["nt.titan_options"] = "Titans on offer: {maps}",
        ["nt.titan_primordial_asked"] = "Asking the host to open the Primordial portal...",
        ["nt.titan_primordial_by"] = "{name} took the Primordial portal.",
        ["nt.titan_proposed"] = "You proposed {map} to the host.",
        ["nt.titan_suggested"] = "{name} proposes {map}.",
        ["nt.you_unpaused"] = "You lifted the others' pause.",

        // options
        ["opt.dash_dodge"] = "Dash dodges hits",
        ["opt.end_host_left"] = "End run if host leaves",
        ["opt.enemy_count"] = "Enemies per player",
        ["opt.enemy_hp"] = "Enemy health per player",
        ["opt.levelup_pause"] = "Pause on level-up",
        ["opt.lobby"] = "Steam lobby",
        ["opt.lobby_friendsonly"] = "Friends only",
        ["opt.lobby_inviteonly"] = "Invite only",
        ["opt.lobby_private"] = "Private",
        ["opt.lobby_public"] = "Public",
        ["opt.lobby_partners"] = "Partners in the menu",
        ["opt.max_players"] = "Max players",
        ["opt.off"] = "Off",
        ["opt.on"] = "On",
        ["opt.rejoin"] = "Rejoin mid-run",
        ["opt.zoom_out"] = "Camera zoom-out",

        // party HUD
        ["party.dead"] = "DEAD",
        ["party.down"] = "DOWN",
        ["party.gone"] = "LEFT",
        ["party.level"] = "Lv {n}",
        ["party.reviving"] = "Reviving {pct}%",

        // places
        ["place.in_run"] = "in the run",
        ["place.loading"] = "loading",
        ["place.menu"] = "in the menu",
        ["place.transition"] = "changing stage",
        ["portal.challenge"] = "challenge portal",
        ["portal.endless"] = "endless portal",
        ["portal.quest"] = "quest portal",

        // status box
        ["st.all_in_menu"] = "Everyone is in the menu: pick a map and press Fight.",
        ["st.connected"] = "Connected to {name} ({link}).",
        ["st.connecting_ip"] = "Connecting to {addr}...",
        ["st.connecting_steam"] = "Connecting to {name} over Steam...",
        ["st.creating_lobby"] = "Creating the Steam lobby...",
        ["st.group"] = "Group {n}/{max}: {names}",
        ["st.host_in_run"] = "The host is in a run.",
        ["st.hosting"] = "Hosting ({kind}): {n}/{max} players",
        ["st.hosting_port"] = "Hosting on port {port} (up to {max} players). Waiting for players...",
        ["st.idle"] = "Not connected. Invite a Steam friend, or join or host by IP.",
        ["st.idle_no_steam"] = "Not connected (Steam not available). Join or host by IP.",
        ["st.joining_lobby"] = "Joining the Steam lobby...",
        ["st.lobby_open"] = "Steam lobby open (up to {max} players): invite your friends.",
        ["st.netsim"] = "Network simulation on: {desc}",
        ["st.unstable"] = "unstable: nothing for {s}s",
        ["st.unstable_tag"] = "unstable",
        ["st.wait_all_menu"] = "Waiting for everyone to be back in the menu.",
        ["st.wait_host"] = "Waiting for the host to start the run.",

        // Steam lobby
        ["steam.create_failed"] = "Couldn't create the Steam lobby.",
        ["steam.create_failed_code"] = "Couldn't create the Steam lobby (error {code}).",
        ["steam.invite_saved"] = "Invite saved: you join once you're back in the menu.",
        ["steam.join_denied"] = "Steam refused to join the lobby.",
        ["steam.join_failed"] = "Couldn't join the lobby (error {code}).",
        ["steam.join_noreply"] = "The lobby didn't answer.",
        ["steam.lobby_full"] = "The lobby is full.",
        ["steam.lobby_gone"] = "That lobby no longer exists.",
        ["steam.no_permission"] = "No permission to join that lobby.",
        ["steam.not_coop"] = "That lobby isn't a co-op lobby.",
        ["steam.overlay"] = "The Steam overlay is off: turn it on to invite friends.",
        ["steam.own_lobby"] = "That's your own lobby.",
        ["steam.unavailable"] = "Steam isn't available.",

        // co-op panel
        ["ui.copy_code"] = "Copy code",
        ["ui.disconnect"] = "Disconnect",
        ["ui.host_ip"] = "Host (IP)",
        ["ui.invite"] = "Invite",
        ["ui.invite_count"] = "Invite ({n}/{max})",
        ["ui.ip_hint"] = "IP address or lobby code",
        ["ui.join"] = "Join",
        ["ui.options"] = "Options",
        ["ui.paste"] = "Paste",
        ["ui.sec_direct"] = "Direct connection",
        ["ui.sec_group"] = "Group",
        ["ui.sec_host_opts"] = "Session (host)",
        ["ui.sec_my_opts"] = "My options",
        ["ui.sec_steam"] = "Steam",
        ["ui.tab"] = "Co-op",

        // refusal reasons
        ["why.changing_scene"] = "still changing stage",
        ["why.in_run"] = "already in a run",
        ["why.loading"] = "still loading",
        ["why.no_map"] = "map {map} isn't in this game",
        ["why.no_menu"] = "the main menu isn't ready",
        ["why.no_scene"] = "scene {map} can't be loaded",
        ["why.not_in_menu"] = "not in the main menu ({scene})",
        ["why.other_portal"] = "took another portal",
        ["why.restart_error"] = "the restart failed",
        ["why.start_error"] = "the start failed",
        ["why.unknown_map"] = "the next map is unknown",
    };
}
