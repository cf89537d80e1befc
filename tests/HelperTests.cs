/*
 * Unit tests for the module's helper code, all running in-process without any server. They cover
 * index-range parsing and formatting, lookups in a configuration entry list, translation of
 * configured security and transport values into OPC UA stack values, key-value list splitting,
 * shape-preserving array conversion, and the lock held by the safe enumerator. The tests share no
 * state, and the only helper is a probe that tries a lock from a second thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYVIVEX.Interface.Module.OPCUA;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Interface.Module.OPCUA.Helpers;
using Xunit;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>The helpers the connection rests on.</summary>
    public class HelperTests
    {
        [Fact]
        public void IndexRangeParsesAndFormatsIndexesAndRanges()
        {
            // Parse accepts the bracketed and bare forms, but ToString always adds brackets. "[3]"
            // is a single index with Begin 3, and "2:5" is a range that equals one built directly
            // from 2 and 5.
            var index = OpcUaIndexRange.Parse("[3]");
            Assert.True(index.IsIndex);
            Assert.Equal(3, index.Begin);
            Assert.Equal("[3]", index.ToString());
            Assert.Equal("3", index.ToStringWithoutBrackets());

            var range = OpcUaIndexRange.Parse("2:5");
            Assert.True(range.IsRange);
            Assert.Equal("[2:5]", range.ToString());
            Assert.Equal("2:5", range.ToStringWithoutBrackets());
            Assert.Equal(new OpcUaIndexRange(2, 5), OpcUaIndexRange.Parse("[2:5]"));
            // A range from the parameterless constructor counts as empty.
            Assert.True(new OpcUaIndexRange().IsEmpty);

            // Empty text and an unclosed bracket are format errors from Parse. A negative index is
            // refused earlier, by the constructor, with an out-of-range error.
            Assert.Throws<FormatException>(() => OpcUaIndexRange.Parse(""));
            Assert.Throws<FormatException>(() => OpcUaIndexRange.Parse("[3"));
            Assert.Throws<ArgumentOutOfRangeException>(() => new OpcUaIndexRange(-2));
        }

        [Fact]
        public void ConfigurationLookupsTakeTheFirstEntryOrTheDefault()
        {
            // Two entries of the same type are listed so the lookups show which one wins: the
            // first in list order.
            var config = new List<IOpcUaConfigurationEntry>
            {
                new OpcUaSessionName { Value = "first" },
                new OpcUaSessionName { Value = "second" },
                new OpcUaVariableConfiguration { BrowsePath = "2:A" },
                new OpcUaVariableConfiguration { BrowsePath = "2:B" }
            };

            Assert.Equal("first", config.GetConfigValue<OpcUaSessionName, string>("default"));
            // With a default supplied, an entry type that is absent yields that default. Without a
            // default it throws the configuration exception, while FindConfigEntry returns null.
            Assert.Equal("default", config.GetConfigValue<OpcUaSessionUrl, string>("default"));
            Assert.Equal("first", config.GetConfigValue<OpcUaSessionName, string>());
            Assert.Throws<OpcUaConfigurationException>(() => config.GetConfigValue<OpcUaSessionUrl, string>());
            Assert.Null(config.FindConfigEntry<OpcUaSessionUrl>());
            // EnumConfigEntries returns every matching entry in list order, not just the first.
            Assert.Equal(new[] { "2:A", "2:B" }, config.EnumConfigEntries<OpcUaVariableConfiguration>().Select(v => v.BrowsePath));
        }

        [Fact]
        public void TranslateGivesTheStackValuesAndRefusesUndefinedOnes()
        {
            // A null entry translates to the stack default for each setting: no message security,
            // the None policy URI, and the combined XML-or-binary transport profile.
            Assert.Equal(Opc.Ua.MessageSecurityMode.None, ((OpcUaMessageSecurity)null).Translate());
            Assert.Equal(Opc.Ua.MessageSecurityMode.SignAndEncrypt, new OpcUaMessageSecurity { Value = OpcUaMessageSecurityMode.SignAndEncrypt }.Translate());
            // Enum values outside the defined members, such as 9, 99 or 0, throw the configuration
            // exception instead of being passed on to the stack.
            Assert.Throws<OpcUaConfigurationException>(() => new OpcUaMessageSecurity { Value = (OpcUaMessageSecurityMode)9 }.Translate());

            Assert.Equal("http://opcfoundation.org/UA/SecurityPolicy#None", ((OpcUaSecurityPolicy)null).Translate());
            Assert.Equal("http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256", new OpcUaSecurityPolicy { Value = OpcUaSecurityPolicyType.Basic256Sha256 }.Translate());
            Assert.Throws<OpcUaConfigurationException>(() => new OpcUaSecurityPolicy { Value = (OpcUaSecurityPolicyType)99 }.Translate());

            Assert.Equal("http://opcfoundation.org/UA/profiles/transport/wsxmlorbinary", ((OpcUaTransportProfile)null).Translate());
            Assert.Equal("http://opcfoundation.org/UA/profiles/transport/uatcp", new OpcUaTransportProfile { Value = OpcUaTransportProfileType.UaTcpTransport }.Translate());
            Assert.Equal("http://opcfoundation.org/UA/profiles/transport/wsbinary", new OpcUaTransportProfile { Value = OpcUaTransportProfileType.WsHttpBinaryTransport }.Translate());
            Assert.Equal("http://opcfoundation.org/UA/profiles/transport/wsxml", new OpcUaTransportProfile { Value = OpcUaTransportProfileType.WsHttpXmlTransport }.Translate());
            Assert.Throws<OpcUaConfigurationException>(() => new OpcUaTransportProfile { Value = 0 }.Translate());
        }

        [Fact]
        public void SplitKeyValueListSplitsAtTheFirstEqualsSign()
        {
            // Entries are split at semicolons and trimmed. "b" has no equals sign, so its value is
            // null. "c=x=y" splits only at the first equals sign, giving key "c" and value "x=y".
            var pairs = Util.SplitKeyValueList("a=1; b ; c=x=y").ToList();

            Assert.Equal(new KeyValuePair<string, string>("a", "1"), pairs[0]);
            Assert.Equal(new KeyValuePair<string, string>("b", null), pairs[1]);
            Assert.Equal(new KeyValuePair<string, string>("c", "x=y"), pairs[2]);
        }

        [Fact]
        public void ConvertArrayKeepsShapeAndBounds()
        {
            // The array is 2 by 3 with lower bounds 1 and 0, so the valid first indexes are 1 and
            // 2. Only element [2,1] is set (to 7); every other element stays 0.
            var source = Array.CreateInstance(typeof(int), new[] { 2, 3 }, new[] { 1, 0 });
            source.SetValue(7, 2, 1);

            Array target = Util.ConvertArray<int, string>(source, i => "#" + i);

            // The result is a string array with the source's bounds and lengths, each element
            // mapped by the converter: 7 becomes "#7" and an untouched 0 becomes "#0".
            Assert.Equal(typeof(string), target.GetType().GetElementType());
            Assert.Equal(1, target.GetLowerBound(0));
            Assert.Equal(3, target.GetLength(1));
            Assert.Equal("#7", target.GetValue(2, 1));
            Assert.Equal("#0", target.GetValue(1, 0));
        }

        [Fact]
        public void SafeEnumeratorHoldsTheLockUntilDisposed()
        {
            // After MoveNext another thread cannot take the gate, and once the enumerator is
            // disposed it can, so the lock is held until disposal.
            var gate = new object();
            using (var enumerator = new SafeEnumerator<int>(new List<int> { 1 }.GetEnumerator(), gate))
            {
                Assert.True(enumerator.MoveNext());
                Assert.False(TakenOnAnotherThread(gate));
            }
            Assert.True(TakenOnAnotherThread(gate));
        }

        /// <summary>
        /// Monitor locks are reentrant, so a probe on the test's own thread would always succeed;
        /// only a separate thread shows whether the gate is held.
        /// </summary>
        static bool TakenOnAnotherThread(object gate)
        {
            bool taken = false;
            var thread = new System.Threading.Thread(() =>
            {
                taken = System.Threading.Monitor.TryEnter(gate);
                // The probe releases at once so it leaves the gate as it found it.
                if (taken) System.Threading.Monitor.Exit(gate);
            });
            thread.Start();
            // Joining before returning ensures the thread has finished and its write to taken is
            // seen.
            thread.Join();
            return taken;
        }
    }
}
