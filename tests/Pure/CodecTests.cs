// The byte and text formats the net channels, config sync and synced state carry: each round-trips,
// and refuses a message cut anywhere short or damaged in a field its reader checks.
using System;
using System.Collections.Generic;
using Obladex.Pure;
using Xunit;

namespace Tests.Pure
{
    public class CodecTests
    {
        /// <summary>Every strict prefix and the damaged copy are refused.</summary>
        private static void Refuses(byte[] whole, Func<byte[], bool> read, int damageAt, byte damage)
        {
            // Every strict prefix is tried, from 0 bytes up to one short of the whole. A 10-byte
            // message, for example, is tried at lengths 0 through 9, and each attempt must fail.
            for (int length = 0; length < whole.Length; length++)
                Assert.False(read(whole.AsSpan(0, length).ToArray()), "prefix of " + length + " bytes was read");
            // The damaged copy differs in only one byte, at the offset each caller names.
            var damaged = (byte[])whole.Clone();
            damaged[damageAt] = damage;
            Assert.False(read(damaged));
            // One extra zero byte at the end must also be refused, so every reader needs the exact
            // length.
            var longer = new byte[whole.Length + 1];
            whole.CopyTo(longer, 0);
            Assert.False(read(longer));
        }

        [Fact]
        public void Config_snapshot_and_edit()
        {
            // The non-ASCII section name checks that text survives the round trip. The null value
            // comes back as an empty string.
            var snapshot = new ConfigSnapshot { ModGuid = "a.mod", Locked = true };
            snapshot.Values.Add(new ConfigValue("General", "Speed", "1.5"));
            snapshot.Values.Add(new ConfigValue("Général", "Name", null));
            byte[] data = ConfigCodec.WriteSnapshots(new List<ConfigSnapshot> { snapshot });
            List<ConfigSnapshot> read;
            string error;
            Assert.True(ConfigCodec.TryReadSnapshots(data, out read, out error));
            Assert.True(read[0].Locked);
            Assert.Equal("Général", read[0].Values[1].Section);
            Assert.Equal("", read[0].Values[1].Value);
            Refuses(data, d => ConfigCodec.TryReadSnapshots(d, out read, out error), 3, 0x80);   // a negative count

            byte[] edit = ConfigCodec.WriteEdit("a.mod", new ConfigValue("General", "Speed", "2"));
            string guid;
            ConfigValue value;
            Assert.True(ConfigCodec.TryReadEdit(edit, out guid, out value, out error));
            Assert.Equal("2", value.Value);
            Refuses(edit, d => ConfigCodec.TryReadEdit(d, out guid, out value, out error), 1, 0x7F);   // string length past the cap
            // A value one byte over MaxValueBytes is refused while writing, with an
            // ArgumentException, so no such edit is ever put on the wire.
            Assert.Throws<ArgumentException>(() => ConfigCodec.WriteEdit("a.mod", new ConfigValue("s", "k", new string('x', ConfigCodec.MaxValueBytes + 1))));
        }

        [Fact]
        public void Hello()
        {
            // The mod entry carries a requirement, a match rule and a minimum version of the other
            // side, and all three must survive the round trip.
            var hello = new Hello { HandshakeProtocol = HelloCodec.CurrentProtocol, LibraryVersion = new SemVer(1, 2, 3) };
            hello.Mods.Add(new ModInfo("a.mod", "A", new SemVer(2, 0, 1), ModRequirement.ClientMustHave, VersionMatch.Minor, new SemVer(2, 0, 0)));
            byte[] data = HelloCodec.Write(hello);
            Hello read;
            string error;
            Assert.True(HelloCodec.TryRead(data, out read, out error));
            Assert.Equal(new SemVer(1, 2, 3), read.LibraryVersion);
            Assert.Equal(VersionMatch.Minor, read.Mods[0].Match);
            Assert.Equal(new SemVer(2, 0, 0), read.Mods[0].MinimumOtherVersion);
            // The requirement byte sits after the count, two strings and a version.
            Refuses(data, d => HelloCodec.TryRead(d, out read, out error), 20 + 7 + 3 + 12, 9);
        }

        [Fact]
        public void Content_report_and_reject_block()
        {
            // The hash is written and read as a ulong: 0xABCDEF returns as 0xABCDEFUL.
            var ext = new HelloExt { Kind = HelloExtKind.Offer, Policy = ContentMismatchPolicy.Refuse, Content = new ContentHashes() };
            ext.Content.Owners["a.mod"] = new OwnerHash { Hash = 0xABCDEF, Count = 3 };
            ext.ContentNames = new List<ContentEntry> { new ContentEntry("a.mod", ContentKind.Item, "Sword") };
            byte[] data = HelloExtCodec.Write(ext);
            HelloExt read;
            string error;
            Assert.True(HelloExtCodec.TryRead(data, out read, out error));
            Assert.Equal(0xABCDEFUL, read.Content.Owners["a.mod"].Hash);
            Assert.Equal(ContentMismatchPolicy.Refuse, read.Policy);
            Assert.Equal("Sword", read.ContentNames[0].Name);
            Refuses(data, d => HelloExtCodec.TryRead(d, out read, out error), 2, 9);              // version

            var block = new RejectBlock { Ext = ext };
            block.Problems.Add(new CompatibilityProblem("b.mod", "install it", ProblemAction.Install, "B", new SemVer(1, 0, 0), null));
            // The reject block carries the extension, so the content names travel with the
            // problems. It is written with a 64 KiB limit.
            byte[] rejected = RejectCodec.Write(block, 64 * 1024);
            RejectBlock back;
            Assert.True(RejectCodec.TryRead(rejected, out back, out error));
            Assert.Equal(ProblemAction.Install, back.Problems[0].Action);
            Assert.Equal("Sword", back.Ext.ContentNames[0].Name);
            Refuses(rejected, d => RejectCodec.TryRead(d, out back, out error), 0, (byte)'X');  // magic
        }

        [Fact]
        public void State_messages()
        {
            var snapshot = new StateSnapshot { StoreId = "a.mod", Schema = 2, Revision = 7 };
            snapshot.Entries.Add(new StateEntry("k", "v"));
            var delta = new StateDelta { StoreId = "a.mod", From = 7, To = 8 };
            delta.Entries.Add(new StateEntry("k", null));
            // One message of each of the six kinds. The change request has HasExpected set but
            // Expected left null, so an expectation of no value must survive the round trip.
            var messages = new StateMessage[]
            {
                snapshot, delta,
                new StateSubscribe { StoreIds = { "a.mod", "b" } },
                new StateChangeRequest { StoreId = "a.mod", Key = "k", NewValue = "w", HasExpected = true, Expected = null },
                new StateChangeReply { Result = StateResult.Conflict, Reason = "was x", Revision = 9 },
                new StateResyncReply { Result = StateResult.Applied, Revision = 3 },
            };
            foreach (var m in messages)
            {
                byte[] data = StateCodec.Write(m);
                StateMessage read;
                string error;
                Assert.True(StateCodec.TryRead(data, out read, out error), m.Kind + ": " + error);
                Assert.Equal(m.Kind, read.Kind);
                // Writing the decoded message again must give the same bytes, so no field is lost
                // or changed in decoding.
                Assert.Equal(data, StateCodec.Write(read));
                // A first byte of 99 is not a known kind and must be refused.
                Refuses(data, d => StateCodec.TryRead(d, out read, out error), 0, 99);              // kind
            }
        }

        [Fact]
        public void Key_value_text()
        {
            // The output lists a=x before b, so the writer sorts by key. It writes "=" in a key as
            // "\=", a line break as "\n" and a backslash as "\\". A null value is written as
            // nothing and read back as an empty string.
            var data = new Dictionary<string, string> { { "b", "2" }, { "a=x", "1\n\\" }, { "c", null } };
            string text = KvCodec.Write(data);
            Assert.Equal("obladex-kv 1\na\\=x=1\\n\\\\\nb=2\nc=\n", text);
            Dictionary<string, string> read;
            string error;
            // CRLF line endings are read the same as LF.
            Assert.True(KvCodec.TryRead(text.Replace("\n", "\r\n"), out read, out error));
            Assert.Equal("1\n\\", read["a=x"]);
            Assert.Equal("", read["c"]);
            // Refused inputs: null, empty, header version 2, an empty key, the unknown escape
            // "\x", a trailing lone backslash, and a line with no '='.
            foreach (var bad in new[] { null, "", "obladex-kv 2\n", "obladex-kv 1\n=v\n", "obladex-kv 1\nk=\\x\n", "obladex-kv 1\nk=v\\\n", "obladex-kv 1\nnoseparator\n" })
                Assert.False(KvCodec.TryRead(bad, out read, out error), bad);
        }
    }
}
