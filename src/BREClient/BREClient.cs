using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Collections;

using RuleLabBRE;

namespace RuleLabBREClient
{
	/// <summary>
	/// Console client for the rule engine. args[0] is the folder, args[1..5] are the references,
	/// atoms, facts, rules and application input files, and args[6] is an optional list of extra
	/// rule files. All file names are resolved against args[0].
	/// </summary>
	class BREClientClass
	{
		static string m_folder = null;

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				//
				// Instantiate RuleLabBRE
				// 
				RuleLabBRE.BRE BRELab = new BRE();

				// the following variables will be retrieved from
				// the OblectSpace BREState instance. When calling
				// RunBre, they will be passed with empty values, 
				// set by RunBRE and returned and then sent to BREState
				// XMLOut and XMLAppOut
				XmlDocument xmlOut = null;
				XmlDocument xmlAppOut = null;

				// This must be set before the first ReadXmlFile call, which throws while it is
				// null. Too few arguments throw IndexOutOfRangeException, and the catch below only
				// prints its message.
				m_folder = args[0];

				//
				// Read references, atoms, facts and rules
				//
				BRELab.XMLReferences = ReadXmlFile(args[1]);
				BRELab.XMLAtoms = ReadXmlFile(args[2]);
				BRELab.XMLFacts = ReadXmlFile(args[3]);
				BRELab.XMLRules = ReadXmlFile(args[4]);

				// Read the application input data - in this case
				// it is the inquiry request that has Borrower's
				// SSN number, names, address, etc as well as Property's
				// address
				XmlDocument xmlAppInput = ReadXmlFile(args[5]);
				
				// if there are rule file names arguments
				// passed from DeskTop or SC, add dynamically
				// these rules to the BRE's rules at RunTime
				if (args.Length > 6)
				{
					XmlDocument xmlDynRules = ReadXmlFile(args[6]);
					// Each child of the list document's first node holds one rule file name as
					// text. These names are also resolved against m_folder.
					XmlNodeList xmlRuleFiles = xmlDynRules.FirstChild.ChildNodes;
					for(int i=0; i<xmlRuleFiles.Count; i++)
					{
						string ruleFile = xmlRuleFiles[i].InnerText;
						XmlDocument xmlRules = ReadXmlFile(ruleFile);
						BRELab.IncludeRules(xmlRules, 0);
					}
				}

				//
				// Tell RuleLab BRE to send Conflict and Rule Evaluation
				// details in the XmlOut instance back to BREState
				// so GUI can display them in RT Rules' DataGrid views
				//
				BRELab.EnableRuleEvaluationDetails = true;
				BRELab.EnableRuleConflictDetails = true;
				
				// If RunBre fails because of an exception this method 
				// will not throw an exception. However, the returned 
				// document will have a status element with a value of failure.
				// If RunBre fails because of a system error, the 
				// systemError element will have the exception details
				//
				// A failure is recorded if RunBRE could not complete running
				// all passes on rules. On failure the errors are printed
				// and the BRE while loop is exited

				int BRERunCount = 1;			// set the iteration counter

				// xmlOut is null on the first pass. Each later pass hands RunBRE the previous
				// state and receives the new one in the same variable.
				do
				{
					// invoke RuleLabBRE.dll  RunBRE method
					XmlDocument xmlBreStatus = BRELab.RunBRE(xmlAppInput, xmlOut, ref xmlAppOut, ref xmlOut);

					// Retrieve the BRE run Status counter - will be <failure> or <ok>.
					// If BRE failure - save the doc and errors; if BRE failed -
					// the worst case scenario is a system error or the input data
					// could not be parsed - a common cause of these error is
					// an incorrect value passed to bre.UnknownAttributeValueIndicator
					string breStatus = xmlBreStatus.GetElementsByTagName("status").Item(0).InnerText;
					// The status is saved before the failure check, so BREStatus.xml exists even
					// when the run fails. Each pass overwrites it, so only the last status
					// remains.
					SaveXmlDoc("BREStatus.xml", xmlBreStatus);
					if(breStatus == "failure")
					{
						string errors = "";
						RetrieveErrors(xmlBreStatus, ref errors);
						Console.Write(errors);
						// Leaving the loop here still prints and saves the application data below.
						// After a failure on the first pass, that data is the unchanged input.
						break;
					}

					// Retrieve missing data if any were recorded - will be a hashtable with keys
					// and values. Invoked in case if the returned xmlOut 
					// doc has missing data - AKA for attribute values BRE does not
					// have the value and a new value must be provided
					Hashtable missingDataElements = GetMissingData(xmlOut);

					// Post the application output data to the app
					xmlAppInput.InnerXml = xmlAppOut.InnerXml;

					// Retrieve the reasoning for RT Rules attribute "Builder Reputation"
					// if the attribute has been assigned a value in this pass
					// You can invoke GetReasoning on any attribute in XmlOut
					// object to obtain the reasoning for how the value was derived

					XmlDocument xmlReasoning = null;
					string targetXMLRef = "Builder Reputation";

					// Only the latest pass that assigned the reference leaves BREReasoning.xml,
					// because each such pass overwrites the file.
					if(FindAssignedRef(targetXMLRef, xmlOut))
					{
						xmlBreStatus = BRELab.GetReasoning(targetXMLRef, xmlOut, ref xmlReasoning);
						Console.Write("\r\nBRE Reasoning - " + targetXMLRef + ":\r\n");
						Console.Write(xmlReasoning.InnerXml);
						SaveXmlDoc("BREReasoning.xml", xmlReasoning);
					}
					

					// Post the full state of BRE in each pass in separate
					// output files as xml - BREState1.xml, BREState2.xml, etc
					SaveXmlDoc("BREState" + BRERunCount.ToString() + ".xml", xmlOut);
					// The counter advances only after a pass that did not fail, so BREState1.xml,
					// BREState2.xml and so on match the successful passes.
					BRERunCount++;
				}
				// Keep invoking RunBRE until there are no rules log entries;
				// check countOfRulesFiredThisPass; if no rules fired exit
				while(HaveRulesFired(xmlOut));

				// Print and save xml application output data
				Console.Write("\r\nApplication data document:\r\n");
				// xmlAppInput holds the output of the last successful pass, because each pass
				// copies xmlAppOut into it.
				Console.Write(xmlAppInput.InnerXml);

				SaveXmlDoc("AppOutputData.xml", xmlAppInput);

			}
			catch(Exception e)
			{
				// Only the message is printed. The exception is swallowed here, so the process
				// still exits with code 0.
				Console.Write(e.Message);
			}
		}

		/// <summary>
		/// Check to see how many rules fired in the last pass,
		/// if none quit the while loop and go back to RT Rules
		/// with the full BRE Results
		/// </summary>
		/// <param name="xmlBREState"></param>
		/// <returns></returns>
		private static bool HaveRulesFired(XmlDocument xmlBREState)
		{
			bool rulesFired = true;

			// A missing countOfRulesFiredThisPass element gives null here and then a
			// NullReferenceException. Any text other than exactly "0", including empty text,
			// counts as fired.
			XmlNode xmlRuleCount = xmlBREState.GetElementsByTagName("countOfRulesFiredThisPass").Item(0);
			if(xmlRuleCount.InnerText == "0")
				rulesFired = false;
			return rulesFired;
		}

		/// <summary>
		/// Retrieve the missing data information. This will be returned
		/// for any unknown attributes (those that have the value equal to
		/// bre.UnknownAttributeValueIndicator (currently set to "unknown"
		/// The method will build a Hashtable and return it. The Hashtable
		/// is passed both as the reference and reference alias of the
		/// data that needs to be acquired for the given RT Rules app. Once
		/// the data is obtained by the app, RunBRE must be invoked again
		/// to continue the inferencing process
		/// </summary>
		/// <param name="xmlBREState"></param>
		/// <returns>Hashtable where keys are Reference XML elements and values
		/// are reference's Alias XML values of the unknown attributes</returns>
		private static Hashtable GetMissingData(XmlDocument xmlBREState)
		{
			Hashtable missingDataElements = new Hashtable();

			// retrieve the root element for the missing data with its children
			XmlNodeList missingData = xmlBREState.GetElementsByTagName("missingData");
			for(int i=0; i<missingData.Count; i++)
			{
				XmlNodeList elements = missingData[i].ChildNodes;
				for(int j=0; j<elements.Count; j++)
				{
					// Each missingData child must have at least two child nodes: the reference
					// first and the alias second. Entries with an empty reference are skipped.
					string key = elements[j].ChildNodes[0].InnerText;
					if(key.Length > 0)
					{
						string val = elements[j].ChildNodes[1].InnerText;
						// The indexer is used rather than Add, so a duplicate reference keeps the
						// last alias instead of throwing.
						missingDataElements[key] = val;
					}
				}
			}
			return missingDataElements;
		}

		/// <summary>
		/// Method takes in a Reference as a string - such as "Builder Reputation"
		/// and checks the assignedData element of an xmlOut object (which
		/// is the BREState). If the target Reference is found, the method returns
		/// true, if it was not found it returns false. In the main loop
		/// GetReasoning will be called when the this method returns true. One may
		/// call GetReasoning on any target Reference at any time even when
		/// the target was not assigned a value or did not even fire. This
		/// method checks the value because GetReasoning throws an exception if
		/// the target Reference was not assigned
		/// </summary>
		/// <param name="targetXMLRef">The attribute Reference for which GetReasoning is requested</param>
		/// <param name="xmlBREState">The BREState document</param>
		/// <returns>true if the reference was assigned during the run, false otherwise</returns>
		private static bool FindAssignedRef(string targetXMLRef, XmlDocument xmlBREState)
		{
			bool isFound = false;

			// retrieve the assigned data elements
			XmlNodeList assignedData = xmlBREState.GetElementsByTagName("assignedData");

			for(int i=0, elements = assignedData.Count; i<elements;i++)
			{
				// This relies on the reference name being the first child of each assignedData
				// element. An empty first child has no FirstChild and throws.
				if(assignedData[i].FirstChild.FirstChild.InnerText == targetXMLRef)
				{
					isFound = true;
					break;
				}
			}

			return isFound;
		}

		/// <summary>
		/// This method retrieves all error messages that
		/// were produced during at runtime. 
		/// Scenario 1 will return one or more errors - you need to fix the
		/// data to correct these errors
		/// Scenario 2 will return - "A system error occurred. Please contact
		/// support and report it. For more information see the xml RunBRE doc."
		/// The application should send the xmlBREState to RuleLabBRE so 
		/// we can debug this scenario
		/// This error may also appear when the incorrect character is passed
		/// in in RunBRE method to indicate "unknown" attribute value.
		/// </summary>
		/// <param name="xmlBREStatus"></param>
		/// <param name="errors"></param>
		private static void RetrieveErrors(XmlDocument xmlBREStatus, ref string errors)
		{
			// retrieve the Run Status counter - will be failure or ok
			// NOTE: RunBRE return code could be ok but the BRE status 
			// could still be failure because RunBRE itself will
			// never throw an exception (instead it returns an
			// exception message (just so it is clear why this is happening)
			string breStatus = xmlBREStatus.GetElementsByTagName("status").Item(0).InnerText;

			// if status condition is okay - no errors
			if(breStatus != "failure")
				return;

			// The systemError and dataErrorMessages elements must both exist in a failure
			// document, or a NullReferenceException follows.
			XmlNode systemErrorNode = xmlBREStatus.GetElementsByTagName("systemError").Item(0);
			
			// if a system error element contains text - 
			// the uknown system failure must have occurred
			if(systemErrorNode.InnerText.Length > 0)
			{
				// A system error replaces whatever errors held, and any data errors are then
				// ignored.
				errors = systemErrorNode.InnerText;
				return;
			}

			// retrieve the root element for the data errors
			XmlNode dataErrorMessages = xmlBREStatus.GetElementsByTagName("dataErrorMessages").Item(0);
			XmlNodeList errorElements = dataErrorMessages.ChildNodes;
			if(errorElements.Count == 0)
			{
				// The loop below does not run in this case, so this text is the whole result.
				errors = "Unknown error";	// hopefully this will not happen
			}

			for(int i=0; i<errorElements.Count; i++)
			{
				XmlNode errorData = errorElements[i];

				// add a CR after each data error message
				if(errors.Length > 0)
					errors += "\r\n";
				string alias = "";
				string error = "";
		
				for(int j=0; j<errorData.ChildNodes.Count;j++)
				{
					if(errorData.ChildNodes[j].Name == "alias")
						alias = errorData.ChildNodes[j].InnerText;
					else if(errorData.ChildNodes[j].Name == "text")
						error = errorData.ChildNodes[j].InnerText;
				}
				// A missing alias or text child leaves that part empty, giving for example " -
				// message".
				errors += alias + " - " + error;
			}
		}

		/// <summary>
		/// Read a file, parse XML and return the document
		/// </summary>
		/// <param name="filename">filename</param>
		/// <returns>Xml Document; throws if the folder is not set or the file does not exist</returns>
		private static XmlDocument ReadXmlFile(string filename)
		{
			if(m_folder == null)
			{
				throw new Exception("Folder path is not set");
			}
			else
			{
				// m_folder is static, so the separator is appended at most once, and later calls
				// find it already there.
				if(m_folder[m_folder.Length-1] != Path.DirectorySeparatorChar)
					m_folder += Path.DirectorySeparatorChar;
			}

			XmlDocument xmlDoc = new XmlDocument();

			// This is plain concatenation, not Path.Combine, so an absolute file name is still
			// prefixed with the folder.
			string fullPath = m_folder + filename;
			if(File.Exists(fullPath))
			{
				XmlTextReader textReader = new XmlTextReader(fullPath);
				// With no resolver, external DTDs and entities referenced by the file are not
				// fetched.
				textReader.XmlResolver = null;
				// This skips any declaration, comments and whitespace before the root element.
				textReader.MoveToContent();
				xmlDoc.Load(textReader);
				textReader.Close();
				return xmlDoc;
			}
			else
			{
				throw new Exception("File " + fullPath + " does not exist");
			}
		}

		private static void SaveXmlDoc(string filename, XmlDocument xmlDoc)
		{
			// The file name is relative to the process working directory, not to m_folder.
			XmlTextWriter xmlWriter = new XmlTextWriter(filename, Encoding.UTF8);
			xmlWriter.Formatting = System.Xml.Formatting.Indented;
			xmlWriter.WriteRaw("<?xml version=\"1.0\"?>");
			
			xmlDoc.WriteTo(xmlWriter);
			xmlWriter.Close();
		}

	}
}
