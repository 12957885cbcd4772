// Stand-in for the maker's RuleLab BRE engine (RuleLabBRE.dll), which no registry serves:
// a small forward-chaining engine with only the members that BREClient calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RuleLabBRE
{
	/// <summary>
	/// Runs rules over application data, one pass for each RunBRE call
	/// </summary>
	public class BRE
	{
		XmlDocument m_references = null;
		XmlDocument m_atoms = null;
		XmlDocument m_facts = null;
		List<XmlElement> m_rules = new List<XmlElement>();

		public XmlDocument XMLReferences { set { m_references = value; } }
		public XmlDocument XMLAtoms { set { m_atoms = value; } }
		public XmlDocument XMLFacts { set { m_facts = value; } }
		public XmlDocument XMLRules { set { m_rules.Clear(); IncludeRules(value, 0); } }
		public bool EnableRuleEvaluationDetails { get; set; }
		public bool EnableRuleConflictDetails { get; set; }

		/// <summary>
		/// Insert the rules of a document into the rule list at position (0 = first)
		/// </summary>
		public void IncludeRules(XmlDocument xmlRules, int position)
		{
			foreach(XmlElement rule in xmlRules.GetElementsByTagName("rule"))
				m_rules.Insert(position++, rule);
		}

		/// <summary>
		/// Run one pass: every rule that has not fired yet and holds against
		/// the application data fires and assigns its facts. Never throws.
		/// </summary>
		/// <param name="xmlAppInput">application data at the start of the pass</param>
		/// <param name="xmlStateIn">BREState of the last pass, null on the first</param>
		/// <param name="xmlAppOut">application data with the assigned values</param>
		/// <param name="xmlStateOut">BREState after this pass</param>
		/// <returns>status document: status, systemError and dataErrorMessages</returns>
		public XmlDocument RunBRE(XmlDocument xmlAppInput, XmlDocument xmlStateIn, ref XmlDocument xmlAppOut, ref XmlDocument xmlStateOut)
		{
			XmlDocument xmlStatus = NewStatus();
			XmlElement dataErrors = xmlStatus.DocumentElement["dataErrorMessages"];
			try
			{
				XmlDocument state = NewDoc("breState");
				XmlElement root = state.DocumentElement;
				int pass = xmlStateIn == null ? 1 : int.Parse(xmlStateIn.DocumentElement["pass"].InnerText) + 1;
				Add(root, "pass", pass.ToString());
				XmlElement count = Add(root, "countOfRulesFiredThisPass", null);
				XmlElement fired = Add(root, "firedRules", null);
				XmlElement missing = Add(root, "missingData", null);
				XmlElement evaluations = Add(root, "ruleEvaluations", null);
				XmlElement conflicts = Add(root, "ruleConflicts", null);
				List<string> firedBefore = new List<string>();
				Dictionary<string, XmlNode> assigned = new Dictionary<string, XmlNode>();
				if(xmlStateIn != null)
				{
					foreach(XmlNode rule in xmlStateIn.GetElementsByTagName("firedRule"))
					{
						firedBefore.Add(rule.InnerText);
						fired.AppendChild(state.ImportNode(rule, true));
					}
					foreach(XmlNode data in xmlStateIn.GetElementsByTagName("assignedData"))
						assigned[data.FirstChild.InnerText] = state.ImportNode(data, true);
				}

				XmlDocument appOut = (XmlDocument)xmlAppInput.Clone();
				Dictionary<string, string> assignedThisPass = new Dictionary<string, string>();
				int firedCount = 0;
				foreach(XmlElement rule in m_rules)
				{
					string ruleName = rule.GetAttribute("name");
					if(firedBefore.Contains(ruleName))
						continue;

					bool isFalse = false, isUnknown = false;
					foreach(XmlNode atomName in rule.GetElementsByTagName("atom"))
					{
						XmlElement atom = Find(m_atoms, "atom", atomName.InnerText);
						XmlElement reference = Find(m_references, "reference", atom.GetAttribute("reference"));
						string alias = reference.GetAttribute("alias");
						XmlNode data = xmlAppInput.GetElementsByTagName(alias).Item(0);
						if(data == null || data.InnerText == "unknown")
						{
							isUnknown = true;
							XmlElement item = Add(missing, "data", null);
							Add(item, "reference", reference.GetAttribute("name"));
							Add(item, "alias", alias);
						}
						else if(!Holds(data.InnerText, atom.GetAttribute("operator"), atom.GetAttribute("value"), alias, dataErrors))
							isFalse = true;
					}
					string result = isFalse ? "false" : isUnknown ? "unknown" : "true";
					if(EnableRuleEvaluationDetails)
						Add(evaluations, "evaluation", result).SetAttribute("rule", ruleName);
					if(result != "true")
						continue;

					firedCount++;
					Add(fired, "firedRule", ruleName).SetAttribute("pass", pass.ToString());
					foreach(XmlNode factName in rule.GetElementsByTagName("fact"))
					{
						XmlElement fact = Find(m_facts, "fact", factName.InnerText);
						XmlElement reference = Find(m_references, "reference", fact.GetAttribute("reference"));
						string name = reference.GetAttribute("name");
						string alias = reference.GetAttribute("alias");
						string value = fact.GetAttribute("value");
						if(assignedThisPass.ContainsKey(name))
						{
							// the earlier rule of this pass wins
							if(EnableRuleConflictDetails && assigned[name]["value"].InnerText != value)
							{
								XmlElement conflict = Add(conflicts, "conflict", null);
								Add(conflict, "reference", name);
								Add(conflict, "rule", assignedThisPass[name]);
								Add(conflict, "rule", ruleName);
							}
							continue;
						}
						assignedThisPass[name] = ruleName;
						XmlElement assignment = state.CreateElement("assignedData");
						Add(assignment, "reference", name);
						Add(assignment, "alias", alias);
						Add(assignment, "value", value);
						Add(assignment, "rule", ruleName);
						assigned[name] = assignment;

						XmlNode target = appOut.GetElementsByTagName(alias).Item(0);
						if(target == null)
							target = appOut.DocumentElement.AppendChild(appOut.CreateElement(alias));
						target.InnerText = value;
					}
				}
				count.InnerText = firedCount.ToString();
				foreach(XmlNode assignment in assigned.Values)
					root.AppendChild(assignment);
				xmlAppOut = appOut;
				xmlStateOut = state;
			}
			catch(Exception e)
			{
				xmlStatus.DocumentElement["systemError"].InnerText = e.Message;
			}
			if(xmlStatus.DocumentElement["systemError"].InnerText.Length > 0 || dataErrors.HasChildNodes)
				xmlStatus.DocumentElement["status"].InnerText = "failure";
			return xmlStatus;
		}

		/// <summary>
		/// Explain how a reference got its value: the value, the rule that
		/// assigned it and that rule's atoms
		/// </summary>
		/// <param name="targetXMLRef">the reference's name</param>
		/// <param name="xmlBREState">the BREState document</param>
		/// <param name="xmlReasoning">the reasoning document</param>
		/// <returns>ok status; throws if the reference was not assigned</returns>
		public XmlDocument GetReasoning(string targetXMLRef, XmlDocument xmlBREState, ref XmlDocument xmlReasoning)
		{
			foreach(XmlNode data in xmlBREState.GetElementsByTagName("assignedData"))
			{
				if(data["reference"].InnerText != targetXMLRef)
					continue;
				xmlReasoning = NewDoc("reasoning");
				foreach(XmlNode child in data.ChildNodes)
					xmlReasoning.DocumentElement.AppendChild(xmlReasoning.ImportNode(child, true));
				XmlElement rule = m_rules.Find(r => r.GetAttribute("name") == data["rule"].InnerText);
				foreach(XmlNode atomName in rule.GetElementsByTagName("atom"))
					xmlReasoning.DocumentElement.AppendChild(xmlReasoning.ImportNode(Find(m_atoms, "atom", atomName.InnerText), true));
				return NewStatus();
			}
			throw new Exception("Reference " + targetXMLRef + " was not assigned");
		}

		/// <summary>
		/// Compare a data value with an atom's value; an ordering operator
		/// on a value that is not a number records a data error
		/// </summary>
		private static bool Holds(string actual, string op, string expected, string alias, XmlElement dataErrors)
		{
			if(op == "=")
				return actual == expected;
			if(op == "!=")
				return actual != expected;

			double number;
			if(!double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				XmlElement error = Add(dataErrors, "dataError", null);
				Add(error, "alias", alias);
				Add(error, "text", "'" + actual + "' is not a number");
				return false;
			}
			int order = number.CompareTo(double.Parse(expected, CultureInfo.InvariantCulture));
			switch(op)
			{
				case "<": return order < 0;
				case "<=": return order <= 0;
				case ">": return order > 0;
				case ">=": return order >= 0;
			}
			throw new Exception("Unknown operator " + op);
		}

		/// <summary>
		/// Find the element with the tag and name attribute; throws if there is none
		/// </summary>
		private static XmlElement Find(XmlDocument xmlDoc, string tag, string name)
		{
			foreach(XmlElement element in xmlDoc.GetElementsByTagName(tag))
				if(element.GetAttribute("name") == name)
					return element;
			throw new Exception("The " + tag + " " + name + " does not exist");
		}

		private static XmlDocument NewStatus()
		{
			XmlDocument xmlStatus = NewDoc("breStatus");
			Add(xmlStatus.DocumentElement, "status", "ok");
			Add(xmlStatus.DocumentElement, "systemError", null);
			Add(xmlStatus.DocumentElement, "dataErrorMessages", null);
			return xmlStatus;
		}

		private static XmlDocument NewDoc(string rootName)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.AppendChild(xmlDoc.CreateElement(rootName));
			return xmlDoc;
		}

		private static XmlElement Add(XmlElement parent, string name, string text)
		{
			XmlElement element = parent.OwnerDocument.CreateElement(name);
			if(text != null)
				element.InnerText = text;
			parent.AppendChild(element);
			return element;
		}
	}
}
