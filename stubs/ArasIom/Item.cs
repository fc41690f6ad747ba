// Stand-in for Aras IOM's Item (Aras.IOM), which NuGet does not serve: only the members the
// project calls, written from those callers. An Item is AML in an XmlDocument (dom); node is the
// single item, nodeList the items of a collection. Answers from the server are SOAP envelopes:
// SOAP-ENV:Envelope/SOAP-ENV:Body/Result/Item..., or .../SOAP-ENV:Fault.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.IOM
{
    public class Item
    {
        internal const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        internal const string FaultNs = "http://www.aras.com/InnovatorFault";
        /// <summary>The element that keeps a File's local path until CheckinManager uploads it.</summary>
        internal const string CheckinPath = "checkin_path";

        internal readonly Innovator Innovator;
        public XmlDocument dom;
        public XmlElement node;
        public XmlNodeList nodeList;

        internal Item(Innovator innovator, XmlDocument dom, XmlElement node, XmlNodeList nodeList)
        {
            Innovator = innovator;
            this.dom = dom;
            this.node = node;
            this.nodeList = nodeList;
        }

        /// <summary>An item for a server answer or AML text: one Item gives node, several nodeList.</summary>
        internal static Item FromXml(Innovator innovator, string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Item item = new Item(innovator, doc, null, null);
            item.SetNodes();
            return item;
        }

        private void SetNodes()
        {
            XmlNamespaceManager ns = Namespaces(dom);
            XmlNodeList items = dom.DocumentElement.LocalName == "Envelope"
                ? dom.SelectNodes("/SOAP-ENV:Envelope/SOAP-ENV:Body/Result/Item", ns)
                : dom.DocumentElement.LocalName == "Item" ? dom.SelectNodes("/Item") : dom.SelectNodes("/*/Item");
            node = items.Count == 1 ? (XmlElement)items[0] : null;
            nodeList = items.Count > 1 ? items : null;
        }

        internal static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("SOAP-ENV", SoapNs);
            ns.AddNamespace("af", FaultNs);
            return ns;
        }

        public void loadAML(string aml)
        {
            dom = new XmlDocument();
            dom.LoadXml(aml);
            SetNodes();
        }

        /// <summary>The item's own AML (all items' for a collection).</summary>
        public override string ToString()
        {
            if (node != null)
            {
                return node.OuterXml;
            }
            if (nodeList != null)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (XmlNode n in nodeList)
                {
                    sb.Append(n.OuterXml);
                }
                return sb.ToString();
            }
            return dom.OuterXml;
        }

        public string getID()
        {
            return node == null ? "" : node.GetAttribute("id");
        }

        public void setID(string id)
        {
            node.SetAttribute("id", id);
        }

        public string getType()
        {
            return node == null ? "" : node.GetAttribute("type");
        }

        public void setAttribute(string name, string value)
        {
            node.SetAttribute(name, value);
        }

        private XmlElement Property(string name)
        {
            return node == null ? null : node[name];
        }

        private XmlElement NewProperty(string name)
        {
            XmlElement prop = Property(name);
            if (prop == null)
            {
                prop = dom.CreateElement(name);
                node.AppendChild(prop);
            }
            return prop;
        }

        /// <summary>A property that holds an Item gives that item's id.</summary>
        public string getProperty(string name, string defaultValue = null)
        {
            XmlElement prop = Property(name);
            if (prop == null)
            {
                return defaultValue;
            }
            XmlElement item = prop["Item"];
            return item != null ? item.GetAttribute("id") : prop.InnerText;
        }

        public void setProperty(string name, string value)
        {
            NewProperty(name).InnerText = value ?? "";
        }

        public void setPropertyCondition(string name, string condition)
        {
            NewProperty(name).SetAttribute("condition", condition);
        }

        public string getPropertyAttribute(string prop, string attr, string defaultValue = null)
        {
            XmlElement element = Property(prop);
            return element != null && element.HasAttribute(attr) ? element.GetAttribute(attr) : defaultValue;
        }

        /// <summary>The Item held in the property, or one made from the plain id it holds.</summary>
        public Item getPropertyItem(string name)
        {
            XmlElement prop = Property(name);
            if (prop == null)
            {
                return null;
            }
            XmlElement item = prop["Item"];
            if (item != null)
            {
                return new Item(Innovator, dom, item, null);
            }
            if (string.IsNullOrEmpty(prop.InnerText))
            {
                return null;
            }
            Item reference = Innovator.newItem(prop.GetAttribute("type"));
            reference.setID(prop.InnerText);
            return reference;
        }

        public void setPropertyItem(string name, Item item)
        {
            XmlElement prop = NewProperty(name);
            prop.RemoveAll();
            prop.AppendChild(dom.ImportNode(item.node, true));
        }

        public void addRelationship(Item item)
        {
            NewProperty("Relationships").AppendChild(dom.ImportNode(item.node, true));
        }

        /// <summary>An or group in this query; properties set on it are its alternatives.</summary>
        public Item newOR()
        {
            XmlElement or = dom.CreateElement("or");
            node.AppendChild(or);
            return new Item(Innovator, dom, or, null);
        }

        /// <summary>Keeps the local path in the File's AML until CheckinManager uploads it.</summary>
        public void attachPhysicalFile(string path)
        {
            setProperty(CheckinPath, path);
        }

        public Item apply()
        {
            return Innovator.applyAML("<AML>" + ToString() + "</AML>");
        }

        /// <summary>The text of the answer's Result (its XML where it holds elements).</summary>
        public string getResult()
        {
            XmlNode result = dom.SelectSingleNode("//Result");
            if (result == null)
            {
                return "";
            }
            return result.SelectSingleNode("*") != null ? result.InnerXml : result.InnerText;
        }

        public int getItemCount()
        {
            if (isError())
            {
                return -1;
            }
            return nodeList != null ? nodeList.Count : node != null ? 1 : 0;
        }

        public Item getItemByIndex(int index)
        {
            XmlElement item = nodeList != null ? (XmlElement)nodeList[index] : index == 0 ? node : null;
            if (item == null)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return new Item(Innovator, dom, item, null);
        }

        /// <summary>The matching elements of the whole answer: one as node, else a collection.</summary>
        public Item getItemsByXPath(string xpath)
        {
            XmlNodeList found = dom.SelectNodes(xpath, Namespaces(dom));
            return new Item(Innovator, dom, found.Count == 1 ? (XmlElement)found[0] : null, found.Count == 1 ? null : found);
        }

        public bool isCollection()
        {
            return nodeList != null;
        }

        private XmlElement Fault()
        {
            return (XmlElement)dom.SelectSingleNode("/SOAP-ENV:Envelope/SOAP-ENV:Body/SOAP-ENV:Fault", Namespaces(dom));
        }

        public bool isError()
        {
            return Fault() != null;
        }

        /// <summary>A get that found nothing: a fault with code 0.</summary>
        public bool isEmpty()
        {
            return isError() && getErrorCode() == "0";
        }

        private string FaultText(string name)
        {
            XmlElement fault = Fault();
            return fault?[name]?.InnerText ?? "";
        }

        public string getErrorCode()
        {
            return FaultText("faultcode");
        }

        public string getErrorString()
        {
            return FaultText("faultstring");
        }

        public string getErrorDetail()
        {
            return FaultText("detail");
        }

        /// <summary>A part of this error item's fault, made where missing.</summary>
        private XmlElement FaultPart(string name)
        {
            XmlElement fault = Fault();
            XmlElement part = fault[name];
            if (part == null)
            {
                part = dom.CreateElement(name);
                fault.AppendChild(part);
            }
            return part;
        }

        public void setErrorString(string text)
        {
            FaultPart("faultstring").InnerText = text;
        }

        public void setErrorDetail(string text)
        {
            FaultPart("detail").InnerText = text;
        }

        /// <summary>0: not locked, 1: locked by this user, 2: locked by another user.</summary>
        public int getLockStatus()
        {
            string lockedBy = getProperty("locked_by_id", "");
            if (lockedBy == "")
            {
                return 0;
            }
            return lockedBy == Innovator.getUserID() ? 1 : 2;
        }

        public Item lockItem()
        {
            return Innovator.applyAML("<AML><Item type='" + getType() + "' id='" + getID() + "' action='lock'/></AML>");
        }
    }
}
