/*
 * Reads and writes the nested XML used for item properties: a elements named by a name attribute,
 * holding either plain text or a list of v children, grouped under o elements. The readers take an
 * XmlNode, an XmlElement or a raw string (parsed through StringToXmlElem or XPathDocument) and
 * reduce it to text values, lists or name-to-value dictionaries. The single-name and GetFirst
 * overloads wrap or trim the path-based GetChildXmlElements calls, which all end in one private
 * recursive walk. The writers either append a, v and o elements to an existing element inside its
 * own document, or concatenate the same shape as markup text. The class keeps no state, so one
 * instance can serve any number of calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace NordelixArasCommon
{
	class XmlUtil
	{
		/// <summary>
		/// Returns null for a null node. Without v children the node's whole InnerText is returned;
		/// with them, the text of each v is joined by Environment.NewLine, so
		/// &lt;a&gt;&lt;v&gt;x&lt;/v&gt;&lt;v&gt;y&lt;/v&gt;&lt;/a&gt; gives "x" + NewLine + "y",
		/// and a single v gives its text with no separator.
		/// </summary>
		public string GetNodeValue(XmlNode node)
		{
			string ret = null;
			if (node == null)
			{
				return ret;
			}
			XmlNodeList vNodes = node.SelectNodes("v");
			if (vNodes == null || vNodes.Count == 0)
			{
				ret = getNodeInnerValue(node);
			}
			else
			{
				// traverse v node for each value and wrap them into a string which is conform to the Aras Innovator convention
				StringBuilder sb = new StringBuilder();
                // Stays false until the first value is written, so the separator goes only between
                // values, never before the first.
                bool first = false;
				foreach (XmlNode vNode in vNodes)
				{
                    if (first)
                    {
                        sb.Append(Environment.NewLine);
                    }
					sb.Append(this.getNodeInnerValue(vNode));
                    first = true;
                }
				ret = sb.ToString();
			}
			return ret;
		}
		/// <summary>
		/// Unlike GetNodeValue there is no fallback to the node's own text: a node without v
		/// children yields an empty list, as does a null node.
		/// </summary>
		public List<string> GetNodeValueList(XmlNode NodeObj)
		{
			List<string> valueList = new List<string>();
			if (NodeObj == null)
			{
				return valueList;
			}
			XmlNodeList vNodes = NodeObj.SelectNodes("v");
			if (vNodes == null)
			{
				return valueList;
			}
			foreach (XmlNode vNode in vNodes)
			{
				valueList.Add(getNodeInnerValue(vNode));
			}
			return valueList;
		}
		/// <summary>
		/// InnerText joins the text of all descendants, so any markup inside a value is flattened
		/// to its text.
		/// </summary>
		protected string getNodeInnerValue(XmlNode node)
		{
			return node.InnerText;
		}
		
		public string GetFirstXmlNodeValue(string XmlString, string NodeName) {
			string[] NodeNames = new string[]{NodeName};
			return GetFirstXmlNodeValue(XmlString, NodeNames);
		}
		/// <summary>
		/// Null when nothing matches the path; otherwise the text of the first match in the order
		/// the walk returns matches.
		/// </summary>
		public string GetFirstXmlNodeValue(string XmlString, IList<string> NodeNames) {
			IList<string> values = GetXmlNodeValues(XmlString, NodeNames);
			if (values.Count == 0)
				return null;
			else
				return values[0];
		}
		public IList<string> GetXmlNodeValues(string XmlString, string NodeName) {
			string[] NodeNames = new string[]{NodeName};
			return GetXmlNodeValues(XmlString, NodeNames);
		}
		public IList<string> GetXmlNodeValues(string XmlString, IList<string> NodeNames) {
			XmlElement ParentXmlElement = StringToXmlElem(XmlString);
			return GetXmlNodeValues(ParentXmlElement, NodeNames);
		}
		/// <summary>
		/// Setting InnerXml parses the whole string and throws XmlException on malformed input; the
		/// root element returned is still owned by the new document.
		/// </summary>
		public XmlElement StringToXmlElem(string XmlString) {
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.InnerXml = XmlString;
			return xmlDoc.DocumentElement;
		}
		public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, string NodeName) {
			string[] NodeNames = new string[]{NodeName};
			return GetFirstXmlNodeValue(ParentXmlElement, NodeNames);
		}
		public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, IList<string> NodeNames, string AttrName, string ExpectedAttrValue) {
			List<string> values = GetXmlNodeValues(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
			if (values.Count == 0)
				return null;
			else
				return values[0];
		}
		public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, IList<string> NodeNames) {
			IList<string> values = GetXmlNodeValues(ParentXmlElement, NodeNames);
			if (values.Count == 0)
				return null;
			else
				return values[0];
		}
		public IList<string> GetXmlNodeValues(XmlElement ParentXmlElement, string NodeName) {
			string[] NodeNames = new string[]{NodeName};
			return GetXmlNodeValues(ParentXmlElement, NodeNames);
		}
		/// <summary>
		/// Each value is the InnerText of a matched element, in the order GetChildXmlElements
		/// returns them.
		/// </summary>
		public List<string> GetXmlNodeValues(XmlElement ParentXmlElement, IList<string> NodeNames, string AttrName, string ExpectedAttrValue) {
			IList<XmlElement> ChildElements = GetChildXmlElements(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
			List<string> values = new List<string>(ChildElements.Count);
			foreach (XmlElement elem in ChildElements) {
				values.Add(elem.InnerText);
			}
			return values;
		}
		public IList<string> GetXmlNodeValues(XmlElement ParentXmlElement, IList<string> NodeNames) {
			IList<XmlElement> ChildElements = GetChildXmlElements(ParentXmlElement, NodeNames);
			List<string> values = new List<string>(ChildElements.Count);
			foreach (XmlElement elem in ChildElements) {
				values.Add(elem.InnerText);
			}
			return values;
		}
		public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, string NodeName) {
			string[] NodeNames = new string[]{NodeName};
			return GetFirstChildXmlElement(ParentXmlElement, NodeNames);
		}
		public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, string NodeName, string AttrName, string ExpectedAttrValue) {
			string[] NodeNames = new string[]{NodeName};
			return GetFirstChildXmlElement(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
		}
		public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName, string ExpectedAttrValue) {
			IList<XmlElement> values = GetChildXmlElements(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
			if (values.Count == 0)
				return null;
			else
				return values[0];
		}
		public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, IList<string> NodeNamePath) {
			IList<XmlElement> values = GetChildXmlElements(ParentXmlElement, NodeNamePath);
			if (values.Count == 0)
				return null;
			else
				return values[0];
		}
		public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, string NodeName) {
			string[] NodeNames = new string[]{NodeName};
			return GetChildXmlElements(ParentXmlElement, NodeNames);
		}
		public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, IList<string> NodeNamePath) {
			// An empty attribute name and value switch the attribute filter off, so every element
			// at the end of the path matches.
			return GetChildXmlElements(ParentXmlElement, NodeNamePath, "", "");
		}
		public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, string NodeName, string AttrName, string ExpectedAttrValue) {
			string[] NodeNames = new string[]{NodeName};
			return GetChildXmlElements(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
		}
		/// <summary>
		/// Each path step must be a direct child of the element matched by the step before it: for
		/// path [Item, Prop] on
		/// &lt;Root&gt;&lt;Item&gt;&lt;Prop&gt;1&lt;/Prop&gt;&lt;/Item&gt;&lt;/Root&gt; the Prop
		/// element is returned, but a Prop wrapped in another element under Item is not.
		/// </summary>
		public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName, string ExpectedAttrValue) {
			bool OnlyDirectChildNodes = true;
			return GetChildXmlElementsRecursive(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue, OnlyDirectChildNodes, 0);
		}
		public XmlElement GetFirstChildXmlElementRecursive(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName="", string ExpectedAttrValue="") {
			var values = GetChildXmlElementsRecursive(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
			if (values.Count == 0)
				return null;
			else
				return values[0];
		}
		/// <summary>
		/// Same walk without the direct-child rule: each path step may match at any depth below the
		/// element matched before it.
		/// </summary>
		public IList<XmlElement> GetChildXmlElementsRecursive(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName="", string ExpectedAttrValue="") {
			bool OnlyDirectChildNodes = false;
			return GetChildXmlElementsRecursive(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue, OnlyDirectChildNodes, 0);
		}
		/// <summary>
		/// position indexes NodeNamePath; each recursion moves one step down the path from the
		/// elements matched so far, and only elements matched by the last step are collected.
		/// </summary>
		private IList<XmlElement> GetChildXmlElementsRecursive(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName, string ExpectedAttrValue, bool OnlyDirectChildNodes, int position){
			// An empty path has no name to look for, so it is rejected before the index below is
			// read.
			if (NodeNamePath.Count < 1) {
				string ErrorMsg = "NordelixSoapClient::GetXmlNodeValues -> AttributeList.Count == NodeNames.Count < 1 !";
				throw new ApplicationException(ErrorMsg);
			}

			string NodeName = NodeNamePath[position];
			// GetElementsByTagName searches all descendants, not only children, so the
			// direct-child rule is applied in the loop by comparing ParentNode by reference.
			XmlNodeList nl = ParentXmlElement.GetElementsByTagName(NodeName);
			List<XmlElement> FilteredResult = new List<XmlElement>(nl.Count);
			foreach (XmlElement elem in nl) {
				if (!OnlyDirectChildNodes || ReferenceEquals(elem.ParentNode, ParentXmlElement)) {

					if (position+1 >= NodeNamePath.Count) { //ArrayOffset is one less, but we are the last elem in the path
						// this node is the last one in the array, therfore we read its value
						if (CommonUtil.IsNullOrEmpty(AttrName) || CommonUtil.IsNullOrEmpty(ExpectedAttrValue)) { // xmlelements only need to match the last node name, the attr filter is optional
							FilteredResult.Add(elem);
						} else {
							var actualAttrValue = elem.GetAttribute(AttrName);
							// The string comparison is ordinal and case-sensitive.
							if (actualAttrValue != null && actualAttrValue == ExpectedAttrValue) {
								FilteredResult.Add(elem);
							}
						}

					} else {
						var childres = GetChildXmlElementsRecursive(elem, NodeNamePath, AttrName, ExpectedAttrValue,
												OnlyDirectChildNodes, position+1);
						FilteredResult.AddRange(childres);					
					}
				}
			}

			return FilteredResult;
		}
		/// <summary>
		/// A null XPath result falls through to GetNodeValue and comes back as null; an expression
		/// matching several nodes uses only the first.
		/// </summary>
		public string GetNodeValueByXPath(XmlNode node, string xpath){
			XmlNode resultNode = node.SelectSingleNode(xpath);
			return GetNodeValue(resultNode);
		}

		/// <summary>
		/// Maps the name attribute of each direct a child to its value as read by GetNodeValue.
		/// DataTypeDict is an output: it is cleared first, then filled with one type per kept name.
		/// The first a with a given name wins; later ones are dropped and, when DebugWriter is
		/// given, logged.
		/// </summary>
		public IDictionary<string, string> GetAttributeNodeContent(XmlNode Node, IDictionary<string, string> DataTypeDict=null, TempFileWriter DebugWriter=null, bool specialHandlingForId=false) {
			var ret = new Dictionary<string, string>();
			if (DataTypeDict != null) {
				DataTypeDict.Clear();
			}
			if (Node != null) {
				XmlNodeList aNodes = Node.SelectNodes("a");
				if (aNodes != null) {
					foreach (XmlNode aNode in aNodes) {
						string k = aNode.Attributes["name"].Value;
						string v = GetNodeValue(aNode);
						if (!ret.ContainsKey(k)) {
							// With specialHandlingForId the id entry takes a non-empty obid
							// attribute instead of its text, so <a name="id" obid="X">Y</a> stores
							// X.
							if (specialHandlingForId)
							{
								if (k == "id")
								{
									var obIdAttribute = aNode.Attributes["obid"];
									if (obIdAttribute != null && !string.IsNullOrEmpty(obIdAttribute.Value))
									{
										v = obIdAttribute.Value;
									}
								}
							}
							ret.Add(k, v);
							if (DataTypeDict != null && !DataTypeDict.ContainsKey(k)) {
								// The type defaults to String when no type attribute exists;
								// GenericSimpleList and GenericBoolean are renamed to StringList
								// and Boolean, and any other type name is copied as given.
								string typeVal = "String";
								XmlAttribute typeAttr = aNode.Attributes["type"];
								if (typeAttr != null) {
									string datatype = typeAttr.Value;
									if (datatype.Equals("GenericSimpleList")) {
										typeVal = "StringList";
									} else if (datatype.Equals("GenericBoolean")) {
										typeVal = "Boolean";
									} else {
										typeVal = datatype;
									}
								}
								DataTypeDict.Add(k, typeVal);
							}
						} else {
							if (DebugWriter != null) {
								DebugWriter.WriteLine("XmlUtils.GetDialogNodeValues -> ignored duplicate attribute '{0}' with value '{1}'", k, v);
							}
						}

					}
				}
			}
			return ret;
		}
		
		public IList<string> GetXmlNodeValuesXPath(string XmlString, string XPathString)
		{
			// XPathDocument parses the string once into a read-only store; malformed XML throws
			// here.
			XPathDocument doc = new XPathDocument(new StringReader(XmlString));
			// Create a navigator to query with XPath.
			XPathNavigator nav = doc.CreateNavigator();
			XPathExpression expr = nav.Compile(XPathString);
			XPathNodeIterator iterator = nav.Select(expr);
			// Count only presizes the list; the loop below collects the selected nodes.
			var returnList = new List<string>(iterator.Count);
			while (iterator.MoveNext())      
			{         
			         // Value is the node's string value: the concatenated text for an element, the
			         // text for an attribute.
			         returnList.Add(iterator.Current.Value);
			}
			
			return returnList;
		}
		
		/// <summary>
		/// The new element is created by the OwnerDocument of xmlElem because XmlNode.AppendChild
		/// rejects nodes created by another document.
		/// </summary>
		public void AddStringAttr(string name, string value, ref XmlElement xmlElem) {
			XmlElement NewPropertyXmlElem = xmlElem.OwnerDocument.CreateElement("a");
			NewPropertyXmlElem.SetAttribute("name", name);
			// CreateTextNode escapes on output, so the value goes in as it is; a value "a&b" is
			// written as "a&amp;b".
			NewPropertyXmlElem.AppendChild(xmlElem.OwnerDocument.CreateTextNode(
				value));
			xmlElem.AppendChild(NewPropertyXmlElem);
		}
		/// <summary>
		/// Writes the one-v-per-value form that GetNodeValue and GetNodeValueList read back; an
		/// empty list still writes the a element with its type, just with no v children.
		/// </summary>
		public void AddStringListAttr(string name, List<string> value, ref XmlElement xmlElem) {
			XmlElement NewPropertyXmlElem = xmlElem.OwnerDocument.CreateElement("a");
			NewPropertyXmlElem.SetAttribute("name", name);
			NewPropertyXmlElem.SetAttribute("type", "GenericSimpleList");
			foreach (string val in value) {
				XmlElement NewPropertyValXmlElem = xmlElem.OwnerDocument.CreateElement("v");
				NewPropertyValXmlElem.AppendChild(xmlElem.OwnerDocument.CreateTextNode(
					val));
				NewPropertyXmlElem.AppendChild(NewPropertyValXmlElem);
			}
			xmlElem.AppendChild(NewPropertyXmlElem);
		}
		/// <summary>
		/// Wraps the dictionary as a GenericObject element, tag o by default, with one string a
		/// child per pair in the dictionary's enumeration order; the name attribute is left off
		/// when name is null or empty.
		/// </summary>
		public void AddNvSetAttr(string name, IDictionary<string, string> value, ref XmlElement xmlElem, string tag="o") {
			XmlElement NewPropertyXmlElem = xmlElem.OwnerDocument.CreateElement(tag);
			if (!string.IsNullOrEmpty(name)) {
				NewPropertyXmlElem.SetAttribute("name", name);
			}
			NewPropertyXmlElem.SetAttribute("type", "GenericObject");
			foreach (KeyValuePair<string, string> kvpair in value) {
				AddStringAttr(kvpair.Key, kvpair.Value, ref NewPropertyXmlElem);
			}
			xmlElem.AppendChild(NewPropertyXmlElem);
		}
		/// <summary>
		/// Builds the same structure as text instead of nodes and appends it after the existing
		/// content of XmlString. Values go through SecurityElement.Escape, turning a&lt;b into
		/// a&amp;lt;b. For tag F with {k: v} the appended text is &lt;F&gt;&lt;o
		/// type="GenericObject" &gt;&lt;a name="k"  &gt;v&lt;/a&gt;&lt;/o&gt;&lt;/F&gt;.
		/// </summary>
		public void AddAttrValObjToXml(string XmlTag, IDictionary<string, string> StringAttrValues, IDictionary<string, List<string>> StringListAttrValues, ref string XmlString){
			StringBuilder AttrXmlString = new StringBuilder("");
			string Start_FORMFIELDS = "<" + XmlTag + ">";
			string End_FORMFIELDS = "</" + XmlTag + ">";
			
			string Start_NamedValueSet = "<o type=\"GenericObject\" >";
			string End_NamedValueSet = "</o>";
			
			string Start_a = "<a name=\"";
			string After_aName = "\" ";
			string Datatype_StringList = "type=\"GenericSimpleList\" ";
			string After_Start_a = " >";
			string End_a = "</a>";
			
			string Start_v = "<v>";
			string End_v = "</v>";
			
			// 1.) Prepare the StringBuilder for our "FormFieldsXml" Xml String with basic
			// content needed to parse the string as an Xml element
			AttrXmlString.Append(Start_FORMFIELDS);
			AttrXmlString.Append(Start_NamedValueSet);
			
			// 3.) Append the "string" Attr-elements.
			if (StringAttrValues != null) {
				foreach (var attributePair in StringAttrValues) {
					AttrXmlString.Append(Start_a);
					AttrXmlString.Append(attributePair.Key);
					AttrXmlString.Append(After_aName);
					AttrXmlString.Append(After_Start_a);
					AttrXmlString.Append(System.Security.SecurityElement.Escape(attributePair.Value));
					AttrXmlString.Append(End_a);
				}
			}
			
			// 4.) Append the "stringliste" Attr-elements
			if (StringListAttrValues != null) {
				foreach (var attributePair in StringListAttrValues) {
					AttrXmlString.Append(Start_a);
					AttrXmlString.Append(attributePair.Key);
					AttrXmlString.Append(After_aName);
					AttrXmlString.Append(Datatype_StringList);
					AttrXmlString.Append(After_Start_a);
					// Each list item becomes its own v element and is escaped separately; string
					// attributes all come before list attributes whatever their keys.
					foreach (var childValue in attributePair.Value) {
						AttrXmlString.Append(Start_v + System.Security.SecurityElement.Escape(childValue) + End_v);
					}
					AttrXmlString.Append(End_a);
				}
			}
			
			// With both dictionaries null the wrapper is still written, an empty o inside the
			// XmlTag element.
			AttrXmlString.Append(End_NamedValueSet);
			AttrXmlString.Append(End_FORMFIELDS);
				
			XmlString = XmlString + AttrXmlString.ToString();
		}
	}
}
