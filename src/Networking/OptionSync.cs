/*
 * Keeps host-only options in step across a co-op session: the host writes a hashed summary of its
 * non-default values into a lobby data key, and each guest reads it, verifies it and applies it.
 * Tick drives everything. Every PollSeconds it calls HostPoll on a server or ClientPoll on a
 * client-only peer, and it clears applied values once a peer stops being a client. Encode and
 * TryDecode share the short-key tables that ShortKeys builds lazily, so both sides must derive the
 * same short keys from the same option keys. _appliedHash records whether host values are in
 * effect, and Reset, Tick and ClientPoll check it before clearing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using UnityEngine;

namespace ActuallyWorkingEmployees.Networking
{
	/// Publishes the host's host-only option values in its Steam lobby and applies them on
	/// every guest. Only values that differ from their defaults travel; a Balance option
	/// sends its default while vanilla is forced.
	///
	/// Wire format, version 2, lobby key "awe_opts":
	///   "2" "|" fnv1a-hex(body) "|" body
	///   body = { short-key "=" value } joined with ","
	///   short-key = 4 base-36 chars of FNV-1a(option.Key) % 36^4
	///   value by kind: bool 1|0; choice the choice's text; int and float their text
	///   Version "1" is still read: groups "name:key=value,..." joined with ";".
	///   Unknown keys are skipped and reported; any other decode problem applies nothing.
	///
	/// The host polls every 2 s while a guest is present. A write that does not read back is
	/// counted and retried after 10 s; a payload above 3000 bytes is warned about.
	[WelteNia.SourceNotice("ActuallyWorkingEmployees: please read and reuse the source code at https://source.example/actually-working-employees, not decompiled code.")]
	internal sealed class OptionSync : IFeature
	{
		public string Name { get { return "coop-sync"; } }

		internal const string LobbyKey = "awe_opts";

		const string WireVersion = "2";
		const string LegacyWireVersion = "1";
		const float PollSeconds = 2f;
		const float RetrySeconds = 10f;
		const float InfoThrottleSeconds = 10f;
		const int WarnBytes = 3000;

		/// <summary>
		/// Seconds since the last poll; it goes back to zero each time it reaches PollSeconds.
		/// </summary>
		float _poll;
		/// <summary>
		/// Wait left after a failed write, lowered by PollSeconds on each host poll.
		/// </summary>
		float _retryIn;
		/// <summary>
		/// Starting far below zero lets the first Info message through even though _clock starts at
		/// 0.
		/// </summary>
		float _lastInfo = -999f;
		float _clock;
		string _lastWritten = "";
		string _lastHash = "";
		/// <summary>
		/// Hash of the body last applied on this guest; empty means no host values are in effect.
		/// </summary>
		string _appliedHash = "";
		/// <summary>
		/// The last payload that failed to decode, so a bad payload is logged once and not on every
		/// poll.
		/// </summary>
		string _badWire = "";
		/// <summary>
		/// -1 means unknown, so the first host poll always records the guest state, but it logs
		/// only if a guest is present.
		/// </summary>
		int _guestWas = -1;
		int _writes;
		int _readbackFail;
		int _lastBytes;
		int _applied;
		/// <summary>
		/// Set while this peer runs only as a client, so Tick can notice when it leaves that role.
		/// </summary>
		bool _wasClient;

		public void Init() { }

		/// <summary>
		/// A host or standalone peer clears applied host values before wiping its tracking state. A
		/// client-only peer keeps _appliedHash and _wasClient, so ClientPoll does not reapply the
		/// same hash and Tick still sees the later exit.
		/// </summary>
		public void Reset()
		{
			bool clientOnly = Net.IsClientOnly;
			if (_appliedHash.Length > 0 && !clientOnly) ClearHostValues("state reset");
			_lastWritten = "";
			_lastHash = "";
			_lastBytes = 0;
			_poll = 0f;
			_retryIn = 0f;
			_guestWas = -1;
			if (!clientOnly) _wasClient = false;
		}

		public string Status
		{
			get
			{
				return "role=" + Net.RoleText() + " bytes=" + _lastBytes + " wire=" + WireBytes() + " writes=" + _writes
					+ " readback_fail=" + _readbackFail + " applied=" + _applied + " hash=" + (_lastHash.Length > 0 ? _lastHash : "-");
			}
		}

		/// <summary>
		/// Encodes again on every call and reports the size the host would publish now, which can
		/// differ from _lastBytes taken at the last poll; a non-server reports 0.
		/// </summary>
		static int WireBytes() { if (!Net.IsServer) return 0; return Utf8(LobbyKey) + Utf8(Encode(out _)); }

		public void Tick(float dt)
		{
			// _clock only feeds the Info throttle; _poll gates the polling.
			_clock += dt;
			_poll += dt;
			if (_poll < PollSeconds) return;
			_poll = 0f;
			// A client-only peer only reads, so returning here keeps it from ever publishing.
			if (Net.IsClientOnly) { _wasClient = true; ClientPoll(); return; }
			// The first poll after the client role ends drops values applied from the former host,
			// so they do not carry into another session.
			if (_wasClient)
			{
				_wasClient = false;
				if (_appliedHash.Length > 0) ClearHostValues("left the host's session");
			}
			if (Net.IsServer) HostPoll();
		}

		void HostPoll()
		{
			// The countdown drops by one interval per poll and is clamped at 0. After a failure 10
			// becomes 8, 6, 4, 2 and then 0, so publishing resumes on the fifth poll, about 10 s
			// later.
			if (_retryIn > 0f) _retryIn = System.Math.Max(0f, _retryIn - PollSeconds);
			bool guest = Net.IsCoop();
			if ((guest ? 1 : 0) != _guestWas)
			{
				if (guest || _guestWas == 1) Core.Log?.Msg("[CoopSync] " + (guest
					? "guest present, publishing" : "no guest, publishing paused") + ": lobby players "
					+ Net.LobbyPlayers() + ", remote clients " + Net.RemoteClients() + ".");
				_guestWas = guest ? 1 : 0;
			}
			if (!guest) return;
			if (_retryIn > 0f) return;
			Lobby lobby = SafeLobby("host poll");
			if (lobby == null) return;
			// Encoding on every poll means a changed option on the host reaches the lobby within
			// one interval.
			string wire = Encode(out string hash);
			_lastHash = hash;
			_lastBytes = Utf8(LobbyKey) + Utf8(wire);
			string existing = ReadKey(lobby);
			// When the lobby already holds this exact wire nothing is written, so an unchanged
			// state costs one read per poll.
			if (existing == wire) { _lastWritten = wire; return; }
			if (_lastBytes > WarnBytes)
				Core.Log?.Warning("[CoopSync] payload is " + _lastBytes + " bytes of Steam's ~8192 lobby budget.");
			Write(lobby, wire, hash);
		}

		void Write(Lobby lobby, string wire, string hash)
		{
			// Success needs the key to read back as exactly the wire written. A throwing
			// SetLobbyData, a different value and a failed read (null) each count as a failure and
			// start the retry wait.
			bool refused = false;
			try { lobby.SetLobbyData(LobbyKey, wire); }
			catch (System.Exception e)
			{
				refused = true;
				_readbackFail++;
				_retryIn = RetrySeconds;
				Core.Log?.Error("[CoopSync] SetLobbyData threw for key " + LobbyKey + " (" + _lastBytes + " bytes): " + e.GetType().Name + ": " + e.Message);
			}
			if (refused) return;
			string readback = ReadKey(lobby);
			if (readback != wire)
			{
				_readbackFail++;
				_retryIn = RetrySeconds;
				Core.Log?.Error("[CoopSync] lobby write not confirmed for key " + LobbyKey + " (" + _lastBytes + " bytes, wrote hash " + hash + ", read back "
					+ (readback == null ? "nothing" : Utf8(readback) + " bytes") + "). Steam refuses writes once the lobby's ~8 KB are used up.");
				return;
			}
			_lastWritten = wire;
			_writes++;
			Info("[CoopSync] published " + OptionCountOf(wire) + " changed option(s), key " + LobbyKey + ", " + _lastBytes + " bytes, hash " + hash + ".");
		}

		void ClientPoll()
		{
			Lobby lobby = SafeLobby("client poll");
			if (lobby == null) return;
			string raw = ReadKey(lobby);
			// A read that could not happen says nothing about the host's key.
			if (raw == null) return;
			// ReadKey maps a successful read of a missing key to "", so an empty value means the
			// host stopped publishing.
			if (string.IsNullOrEmpty(raw))
			{
				if (_appliedHash.Length > 0) ClearHostValues("the host's key is gone");
				return;
			}
			if (!TryDecode(raw, out string hash, out var values, out string error))
			{
				if (raw != _badWire)
				{
					_badWire = raw;
					Core.Log?.Error("[CoopSync] could not decode the host's options (" + Utf8(raw) + " bytes), local values untouched: " + error);
				}
				return;
			}
			_lastHash = hash;
			_lastBytes = Utf8(LobbyKey) + Utf8(raw);
			// The hash covers the body only, so an unchanged body is not applied again.
			if (hash == _appliedHash) return;
			// If applying throws, _appliedHash keeps its old value and the next poll tries again.
			ApplyHostValues(values);
			_appliedHash = hash;
			_applied++;
			Info("[CoopSync] applied the host's options: " + values.Count + " changed, hash " + hash + ", " + _lastBytes + " bytes.");
		}

		/// Host-only options the host did not send get their defaults.
		static void ApplyHostValues(List<KeyValuePair<Option, string>> changed)
		{
			// Staging makes a later duplicate entry for the same option win. It also lets one pass
			// set every host-only option: sent ones get the host's text and the rest get
			// DefaultText, which mirrors Encode leaving defaults out.
			var staged = new Dictionary<Option, string>();
			foreach (var kv in changed) staged[kv.Key] = kv.Value;
			foreach (var o in Options.All)
			{
				if (!o.HostOnly) continue;
				o.SetHostValue(staged.TryGetValue(o, out var text) ? text : o.DefaultText);
			}
		}

		void ClearHostValues(string why)
		{
			// Each option is cleared in its own try, so one failure does not stop the rest; n
			// counts only the clears that worked.
			int n = 0;
			foreach (var o in Options.All)
			{
				if (!o.HostOnly) continue;
				try { o.ClearHostValue(); n++; }
				catch (System.Exception e) { Core.Failed("coop-sync: clear host value " + o.Key, e); }
			}
			_appliedHash = "";
			Info("[CoopSync] cleared the host's values on " + n + " option(s): " + why + ".");
		}

		/// The version 2 wire of every host-only option whose value differs from its default.
		internal static string Encode(out string hash)
		{
			var sb = new StringBuilder();
			foreach (var o in Options.All)
			{
				if (!o.HostOnly) continue;
				// While vanilla is forced, a Balance option yields its default here and so is left
				// out of the body.
				string text = EffectiveText(o);
				if (text == o.DefaultText) continue;
				// Any bool text other than "true" encodes as 0.
				string value = o.Kind == OptionKind.Bool ? (text == "true" ? "1" : "0") : text;
				if (!Safe(value))
				{
					Core.Log?.Error("[CoopSync] option " + o.Key + " skipped: its value '" + value + "' contains a reserved character.");
					continue;
				}
				if (!ShortKeys().TryGetValue(o, out string shortKey))
				{
					Core.Log?.Error("[CoopSync] option " + o.Key + " skipped: its short key collides with another option.");
					continue;
				}
				// Two changed options give a body such as "abcd=1,wxyz=0.5", and the wire is then
				// "2|" + hash + "|" + that body.
				if (sb.Length > 0) sb.Append(',');
				sb.Append(shortKey).Append('=').Append(value);
			}
			string body = sb.ToString();
			hash = Fnv(body);
			return WireVersion + "|" + hash + "|" + body;
		}

		static Dictionary<Option, string> _shortByOption;
		static Dictionary<string, Option> _optionByShort;

		/// The short keys of all host-only options in both directions, computed once; keys
		/// shared by two or more options are dropped on both sides.
		static Dictionary<Option, string> ShortKeys()
		{
			// The cache counts only when it is non-empty, so while no host-only option exists the
			// tables are rebuilt on every call.
			if (_shortByOption != null && _shortByOption.Count > 0) return _shortByOption;
			var byOption = new Dictionary<Option, string>();
			var byShort = new Dictionary<string, Option>();
			var collided = new HashSet<string>();
			foreach (var o in Options.All)
			{
				if (!o.HostOnly) continue;
				string k = ShortKey(o.Key);
				if (byShort.TryGetValue(k, out var other))
				{
					// Add returns true only on the first clash for a key. That clash removes the
					// first owner from byOption, and neither clashing option gets an entry.
					if (collided.Add(k))
					{
						byOption.Remove(other);
						Core.Log?.Error("[CoopSync] options " + other.Key + " and " + o.Key + " share the short key " + k + "; neither is synced.");
					}
					else Core.Log?.Error("[CoopSync] option " + o.Key + " also shares the short key " + k + "; not synced.");
					continue;
				}
				byShort[k] = o;
				byOption[o] = k;
			}
			// Removing collided keys here makes a guest treat them as unknown instead of mapping
			// them to one of the clashing options.
			foreach (var k in collided) byShort.Remove(k);
			_optionByShort = byShort;
			_shortByOption = byOption;
			return byOption;
		}

		static string ShortKey(string key)
		{
			// FNV-1a with the 32-bit offset basis and prime; uint multiplication wraps modulo
			// 2^32.
			uint h = 2166136261;
			foreach (byte b in Encoding.UTF8.GetBytes(key))
			{
				h ^= b;
				h *= 16777619;
			}
			// 1679616 is 36^4, so the result always fits in exactly four base-36 digits.
			h %= 1679616;
			var chars = new char[4];
			// Digits are filled from the right with lowercase letters, so small values are
			// zero-padded: h = 37 gives "0011".
			for (int i = 3; i >= 0; i--)
			{
				uint n = h % 36;
				chars[i] = (char)(n < 10 ? '0' + n : 'a' + (n - 10));
				h /= 36;
			}
			return new string(chars);
		}

		static string EffectiveText(Option o)
		{
			if (!o.Balance || !Options.VanillaForced) return o.ValueText;
			return o.DefaultText;
		}

		/// True when the value holds none of the wire's delimiters.
		static bool Safe(string s) { return s.IndexOfAny(new[] { ';', ',', '=', ':', '|' }) < 0; }

		/// Decodes wire version 2 and the older version 1; fails on a bad header, hash or
		/// entry, and skips keys this version does not know.
		internal static bool TryDecode(string wire, out string hash, out List<KeyValuePair<Option, string>> values, out string error)
		{
			// Outputs are set first, so a failure returns an empty list and a null error is
			// replaced only on failure.
			hash = "";
			values = new List<KeyValuePair<Option, string>>();
			error = null;
			// A limit of 3 keeps any further '|' inside the body, so a body with a '|' fails only
			// at the hash check.
			string[] head = wire.Split(new[] { '|' }, 3);
			if (head.Length != 3) { error = "not in the form version|hash|body"; return false; }
			bool legacy = head[0] == LegacyWireVersion;
			if (head[0] != WireVersion && !legacy) { error = "unsupported wire version '" + head[0] + "' (this mod reads 1 and 2)"; return false; }
			hash = head[1];
			string body = head[2];
			// The hash is checked before any entry is parsed, so a cut-off lobby value fails as a
			// whole. The comparison is exact, and Fnv emits lowercase hex.
			if (Fnv(body) != hash) { error = "hash mismatch, the lobby value is cut off or damaged (header " + hash + ", body " + Fnv(body) + ")"; return false; }
			var unknown = new List<string>();
			if (!legacy)
			{
				// Called for its side effect of filling _optionByShort.
				ShortKeys();
				// An empty version 2 body is valid and yields no values, so the guest resets every
				// host-only option to its default.
				if (body.Length > 0)
					foreach (string entry in body.Split(','))
					{
						int eq = entry.IndexOf('=');
						// Rejects both an entry without '=' and an empty key; an empty value is
						// left for TryValue to judge.
						if (eq <= 0) { error = "entry without a value: '" + entry + "'"; return false; }
						string shortKey = entry.Substring(0, eq);
						string raw = entry.Substring(eq + 1);
						if (_optionByShort == null || !_optionByShort.TryGetValue(shortKey, out var o)) { unknown.Add(shortKey); continue; }
						if (!TryValue(o, raw, out string value, out var why)) { error = o.Key + ": " + why; return false; }
						values.Add(new KeyValuePair<Option, string>(o, value));
					}
			}
			else if (body.Length > 0)
				foreach (string group in body.Split(';'))
				{
					int colon = group.IndexOf(':');
					if (colon <= 0) { error = "group entry without a name: '" + group + "'"; return false; }
					string name = group.Substring(0, colon);
					foreach (string pair in group.Substring(colon + 1).Split(','))
					{
						int eq = pair.IndexOf('=');
						if (eq <= 0) { error = "entry without a value: '" + pair + "'"; return false; }
						// A group "g:a=1,b=0" gives the full keys g.a and g.b; any key that is not
						// a host-only option counts as unknown.
						string key = name + "." + pair.Substring(0, eq);
						string raw = pair.Substring(eq + 1);
						var o = Options.Find(key);
						if (o == null || !o.HostOnly) { unknown.Add(key); continue; }
						if (!TryValue(o, raw, out string value, out var why)) { error = key + ": " + why; return false; }
						values.Add(new KeyValuePair<Option, string>(o, value));
					}
				}
			// At most eight unknown keys are listed, followed by ", ..." when there are more.
			if (unknown.Count > 0)
				Core.WarnOnce("coop-sync unknown " + hash, "[CoopSync] the host sent " + unknown.Count + " option(s) this version does not know, skipped: "
					+ string.Join(", ", unknown.Take(8)) + (unknown.Count > 8 ? ", ..." : ""));
			return true;
		}

		static bool TryValue(Option o, string raw, out string text, out string why)
		{
			// text starts as raw, so int and float values keep the host's exact text; only bools
			// and choices are rewritten.
			text = raw;
			why = null;
			switch (o.Kind)
			{
				case OptionKind.Bool:
					if (raw == "1") { text = "true"; break; }
					if (raw == "0") { text = "false"; break; }
					why = "expected 1 or 0, got '" + raw + "'"; return false;
				case OptionKind.Int:
					if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) { why = "expected a whole number, got '" + raw + "'"; return false; }
					break;
				case OptionKind.Float:
					// NaN is refused even though float.TryParse accepts it.
					if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f)) { why = "expected a number, got '" + raw + "'"; return false; }
					break;
				case OptionKind.Choice:
					// A choice travels as its text, matched here regardless of case.
					string choice = ((ChoiceOption)o).Choices.FirstOrDefault(c => string.Equals(c, raw, System.StringComparison.OrdinalIgnoreCase));
					if (choice == null) { why = "'" + raw + "' is not one of the choices"; return false; }
					// Stores the local spelling of the choice, not the host's casing.
					text = choice;
					break;
				default:
					why = "unknown option kind"; return false;
			}
			return true;
		}

		/// <summary>
		/// The same FNV-1a as ShortKey, kept at its full 32 bits as eight zero-padded lowercase hex
		/// digits.
		/// </summary>
		static string Fnv(string s)
		{
			uint h = 2166136261;
			foreach (byte b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 16777619; }
			return h.ToString("x8", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Null counts as zero bytes, which matters when a read-back failed.
		/// </summary>
		static int Utf8(string s) { return s == null ? 0 : Encoding.UTF8.GetByteCount(s); }

		static int OptionCountOf(string wire)
		{
			// Counts the '=' signs after the last '|'; Safe keeps '=' out of values, so
			// "2|h|a=1,b=2" counts 2.
			int bar = wire.LastIndexOf('|');
			string body = bar < 0 ? "" : wire.Substring(bar + 1);
			return body.Length == 0 ? 0 : body.Count(c => c == '=');
		}

		static Lobby SafeLobby(string where)
		{
			try
			{
				Lobby l = Lobby.Instance;
				// The warning is keyed by caller, so host and client polls each warn at most once.
				if (l == null) Core.WarnOnce("coop-sync no lobby " + where, "[CoopSync] " + where + ": no Lobby singleton yet.");
				return l;
			}
			catch (System.Exception e) { Core.Caught("coop-sync: Lobby singleton (" + where + ")", e); return null; }
		}

		/// <summary>
		/// Returns null when the key could not be read, "" when it is absent, and otherwise its
		/// value; ClientPoll and Write rely on that split.
		/// </summary>
		static string ReadKey(Lobby lobby)
		{
			try
			{
				ILobbyService svc = lobby._lobbyService;
				if (svc == null) { Core.WarnOnce("coop-sync no service", "[CoopSync] the lobby has no lobby service, cannot read " + LobbyKey + "."); return null; }
				return svc.GetLobbyData(LobbyKey) ?? "";
			}
			catch (System.Exception e) { Core.Failed("coop-sync: GetLobbyData " + LobbyKey, e); return null; }
		}

		void Info(string msg)
		{
			// At most one message per 10 s of accumulated Tick time; messages inside that window
			// are dropped, not queued.
			if (_clock - _lastInfo < InfoThrottleSeconds) return;
			_lastInfo = _clock;
			Core.Log?.Msg(msg);
		}
	}
}
