/*
 * Checks NordelixSession against the fixture's server. The tests cover the default vault for each
 * signed-in user, the newest generation of an item found from an older id, picking one item from a
 * collection by external owner, and whether a file is referenced by a released or superseded item.
 * They also cover item checks that either throw or return false, the name and header of a response
 * file, and XmlUtil attributes holding special characters. Each test signs in anew through
 * _Aras.Login.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aras.IOM;
using NordelixArasCommon;
using Xunit;

namespace ValriTor.Tests
{
    /// <summary>
    /// Shares the fixture, and so its server data, with the other classes in the "Aras" collection,
    /// without running in parallel with them.
    /// </summary>
    [Collection("Aras")]
    public class SessionTests
    {
        private readonly ArasFixture _Aras;

        public SessionTests(ArasFixture aras)
        {
            _Aras = aras;
        }

        [Fact]
        public void TheDefaultVaultIsTheUsersAndAUserWithoutOneIsRefused()
        {
            NordelixSession session = _Aras.Login();
            Assert.Equal(ArasFixture.Vault, session.GetDefaultVault());
            // The same session, signed in as another user, takes that user's vault.
            Assert.False(session.Login("other", "pw2", _Aras.LoginXml(), _Aras.Url, null).isError());
            Assert.Equal("A0000000000000000000000000000002", session.GetDefaultVault());
            // A user with no vault makes the login itself throw, with a message that starts with
            // the text checked.
            NordelixClientSessionException refused = Assert.Throws<NordelixClientSessionException>(() => _Aras.Login("novault", "pw"));
            Assert.StartsWith("No Vault Server configured", refused.Message);
        }

        [Fact]
        public void TheNewestGenerationIsFoundFromAnOldOne()
        {
            NordelixSession session = _Aras.Login();
            // Versioning the item creates a newer generation; asked with the older id,
            // GetNewestGenerationOfItem must return the new item, while an id with no item throws
            // instead of returning null.
            Item newer = session.InnovatorObj.applyAML("<AML><Item type='CAD' action='version' id='C000000000000000000000000000000B'/></AML>");
            Assert.Equal(newer.getID(), session.GetNewestGenerationOfItem("CAD", "C000000000000000000000000000000B").getID());
            Assert.Throws<NordelixClientSessionException>(() => session.GetNewestGenerationOfItem("CAD", "C00000000000000000000000000000FF"));
        }

        [Fact]
        public void TheItemOfTheExternalOwnerIsPickedFromACollection()
        {
            NordelixSession session = _Aras.Login();
            Item sameNumber = session.InnovatorObj.applyAML("<AML><Item type='CAD' action='get'><item_number>P-7</item_number></Item></AML>");
            // The query by item_number returns a collection of items sharing P-7; with no
            // ExternalOwner setting, this item is the one picked.
            Assert.Equal("C0000000000000000000000000000008", session.FindCorrectItemByExternalOwner(sameNumber).getID());

            // Adds a configuration with an ExternalOwner setting of Owner.A, which changes which
            // item of the same collection is picked.
            Item configuration = session.InnovatorObj.applyAML("<AML><Item type='NordelixConfiguration' action='add'><Relationships><Item type='NordelixConfigurationToSetting' action='add'><related_id>"
                + "<Item type='NordelixSetting' action='add'><nordelix_name>ExternalOwner</nordelix_name><nordelix_value>Owner.A</nordelix_value></Item>"
                + "</related_id></Item></Relationships></Item></AML>");
            try
            {
                Assert.Equal("C0000000000000000000000000000007", session.FindCorrectItemByExternalOwner(sameNumber).getID());
                Item other = session.InnovatorObj.getItemById("CAD", "C0000000000000000000000000000001");
                // An item not fitting the configured owner makes FindCorrectItemByExternalOwner
                // throw.
                Assert.Throws<NordelixClientSessionException>(() => session.FindCorrectItemByExternalOwner(other));
            }
            finally
            {
                // Deleting in finally removes the setting even when an assert fails, so other
                // tests do not see the changed pick.
                session.InnovatorObj.applyAML("<AML><Item type='NordelixConfiguration' action='delete' id='" + configuration.getID() + "'/></AML>");
            }
        }

        [Fact]
        public void AFileIsReferencedByAReleasedOrSupersededObject()
        {
            NordelixSession session = _Aras.Login();
            Assert.True(session.IsReferencedByReleasedOrSupersededObj("CAD", "native_file", "F0000000000000000000000000000071"));
            // The same file id gives false for both item types here, while the ids checked just
            // above give true.
            Assert.False(session.IsReferencedByReleasedOrSupersededObj("CAD", "native_file", "F0000000000000000000000000000072"));
            Assert.True(session.IsReferencedByReleasedOrSupersededObj("Document", "Document File", "F0000000000000000000000000000073"));
            Assert.False(session.IsReferencedByReleasedOrSupersededObj("Document", "Document File", "F0000000000000000000000000000072"));

            session.InnovatorObj.applyAML("<AML><Item type='CAD' action='version' id='C000000000000000000000000000000A'/></AML>");
            // After the CAD item is versioned, the file that gave false before now gives true, so
            // the answer follows the server's current data.
            Assert.True(session.IsReferencedByReleasedOrSupersededObj("CAD", "native_file", "F0000000000000000000000000000072"));
        }

        [Fact]
        public void ItemChecksAndResponseFiles()
        {
            NordelixSession session = _Aras.Login();
            Item good = session.InnovatorObj.getItemById("CAD", "C0000000000000000000000000000001");
            // For a good item, CheckItem returns without throwing and CheckItemSoft returns true.
            session.CheckItem(good, "good");
            Assert.True(session.CheckItemSoft(good, "good"));

            Item error = session.InnovatorObj.applyAML("<AML><Item type='CAD' action='get' id='C00000000000000000000000000000FF'/></AML>");
            // For an error item, CheckItem throws with a message built from the label, the
            // server's error text and a number in parentheses. Null gets its own message, and
            // CheckItemSoft returns false for both instead of throwing.
            Assert.Contains("missing Item.isError:'No items of type CAD found.' (0)", Assert.Throws<NordelixClientSessionException>(() => session.CheckItem(error, "missing")).Message);
            Assert.Equal("nothing == null !", Assert.Throws<NordelixClientSessionException>(() => session.CheckItem(null, "nothing")).Message);
            Assert.False(session.CheckItemSoft(error, "missing"));
            Assert.False(session.CheckItemSoft(null, "nothing"));

            string xmap = Directory.CreateDirectory(Path.Combine(_Aras.Root, "response-files")).FullName;
            // The file name is NORDELIX, the action, Response, the suffix and .xml, here
            // NORDELIXSaveResponse_2.xml, and the content starts with XML_HEADER.
            session.WriteResponseFile("Save", xmap, "<done/>", "_2");
            Assert.Equal(NordelixSession.XML_HEADER + "<done/>", File.ReadAllText(Path.Combine(xmap, "NORDELIXSaveResponse_2.xml")));
        }

        [Fact]
        public void AttributesAddedToXmlKeepTheirText()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<r/>");
            XmlElement root = doc.DocumentElement;
            XmlUtil util = new XmlUtil();
            // A name-value set becomes an o element whose a children carry each key in their name
            // attribute; a string list becomes an a element named after the list, with one v child
            // per entry.
            util.AddNvSetAttr("set", new Dictionary<string, string> { { "name", "x & <y>" } }, ref root);
            util.AddStringListAttr("list", new List<string> { "1 < 2" }, ref root);
            // Values with & and < must come back the same through InnerText, so they are stored as
            // text and escaped by the XML writer rather than parsed as markup.
            Assert.Equal("x & <y>", root.SelectSingleNode("o/a[@name='name']").InnerText);
            Assert.Equal("1 < 2", root.SelectSingleNode("a[@name='list']/v").InnerText);
        }
    }
}
