// Stand-in for an Exchange organization and its management cmdlets, which cannot run here. The
// organization is a plain XML file named by the environment variable EXCHANGE_ORG, read when each
// command runs and written back when the command changed it: one element per object, named by its
// kind (the cmdlet's noun), with its properties as attributes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Management.Automation
{
    internal static class ExchangeOrganization
    {
        internal static Collection<PSObject> Run(CommandText.Command command)
        {
            string strPath = Environment.GetEnvironmentVariable("EXCHANGE_ORG");
            if (string.IsNullOrEmpty(strPath))
                throw new InvalidOperationException("EXCHANGE_ORG names no organization file.");
            XDocument org = XDocument.Load(strPath);

            int iDash = command.Name.IndexOf('-');
            string strVerb = command.Name.Substring(0, Math.Max(iDash, 0)).ToLowerInvariant();
            string strKind = command.Name.Substring(iDash + 1);
            bool bMailbox = strKind.Equals("Mailbox", StringComparison.OrdinalIgnoreCase);
            CommandText.Parameter identity = command.Find("Identity");
            Collection<PSObject> results = new Collection<PSObject>();
            foreach (CommandText.Parameter parameter in new[] { identity, command.Find("Name") })
            {
                if (parameter != null && ToText(parameter.Value) == "")
                    throw new InvalidOperationException("Cannot bind argument to parameter '" + parameter.Name + "' because it is an empty string.");
            }

            if (strVerb == "get")
            {
                // A Get of any noun returns the elements of that name, and none for an unknown
                // noun, where PowerShell would report the cmdlet as not recognized.
                foreach (XElement obj in Objects(org, strKind))
                {
                    if (command.Parameters.TrueForAll(p => Matches(obj, p)))
                        results.Add(ToPSObject(obj));
                }
                return results;
            }

            if (command.Name.Equals("Test-MapiConnectivity", StringComparison.OrdinalIgnoreCase))
            {
                Require(org, "Mailbox", identity);
                // Success is reported without any connection being tried, unlike Exchange's
                // Test-MapiConnectivity, which logs on to the mailbox store.
                PSObject result = new PSObject();
                result.Properties.Add("Result", "Success");
                results.Add(result);
                return results;
            }

            if (strVerb == "set")
            {
                CommandText.Parameter key = identity ?? command.Parameters.FirstOrDefault();
                foreach (XElement obj in Require(org, strKind, key))
                {
                    foreach (CommandText.Parameter parameter in command.Parameters)
                    {
                        if (parameter != key)
                            SetProperty(obj, parameter.Name, parameter.Value);
                    }
                }
            }
            else if (strVerb == "new" || strVerb == "install" || strVerb == "add" || (strVerb == "enable" && bMailbox))
            {
                // Enable-Mailbox gives an existing user a mailbox; New-Mailbox creates the user too;
                // Add-MailboxPermission needs an existing mailbox.
                CommandText.Parameter name = identity ?? command.Find("Name");
                if (name == null)
                    throw new InvalidOperationException("Cannot process " + command.Name + ": -Identity or -Name is missing.");
                string strIdentity = ToText(name.Value);
                if (strVerb == "enable")
                    Require(org, "User", identity);
                else if (strVerb == "add")
                    Require(org, "Mailbox", identity);
                else if (Objects(org, strKind).Any(o => IsIdentity(o, strIdentity)))
                    throw new InvalidOperationException("The " + strKind + " '" + strIdentity + "' already exists.");

                org.Root.Add(NewObject(strKind, strIdentity, command.Parameters));
                if (bMailbox && strVerb == "new")
                    org.Root.Add(NewObject("User", strIdentity, command.Parameters));
            }
            else if (strVerb == "remove" || strVerb == "uninstall")
            {
                foreach (XElement obj in Require(org, strKind, identity))
                    obj.Remove();
                if (bMailbox)
                    Objects(org, "User").Where(o => Matches(o, identity)).Remove();
            }
            else if (strVerb == "enable" || strVerb == "disable")
            {
                // Disable-Mailbox only sets Enabled to False here and keeps the mailbox, while
                // Exchange removes the mailbox attributes from the user.
                foreach (XElement obj in Require(org, strKind, identity))
                    SetProperty(obj, "Enabled", strVerb == "enable");
            }
            else
            {
                throw new InvalidOperationException("The term '" + command.Name + "' is not recognized as the name of a cmdlet.");
            }

            org.Save(strPath);
            return results;
        }

        static IEnumerable<XElement> Objects(XDocument org, string strKind)
        {
            return org.Root.Elements().Where(e => e.Name.LocalName.Equals(strKind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The objects of the kind that the parameter finds; none is an error.
        /// </summary>
        static List<XElement> Require(XDocument org, string strKind, CommandText.Parameter key)
        {
            List<XElement> found = Objects(org, strKind).Where(o => key != null && Matches(o, key)).ToList();
            if (found.Count == 0)
                throw new InvalidOperationException("The " + strKind + " '" + (key == null ? "" : ToText(key.Value)) + "' couldn't be found.");
            return found;
        }

        /// <summary>
        /// -Identity finds by identity, -Filter compares, a switch keeps every object, and any
        /// other parameter keeps the objects whose property of that name equals its value.
        /// </summary>
        static bool Matches(XElement obj, CommandText.Parameter parameter)
        {
            if (parameter.IsSwitch)
                return true;
            if (parameter.Name.Equals("Identity", StringComparison.OrdinalIgnoreCase))
                return IsIdentity(obj, ToText(parameter.Value));
            if (parameter.Name.Equals("Filter", StringComparison.OrdinalIgnoreCase))
                return FilterMatches(obj, ToText(parameter.Value));
            return string.Equals(Property(obj, parameter.Name), ToText(parameter.Value), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An object is found by its Identity, Name or Guid, or by the last part of its Identity
        /// after a backslash, ignoring case.
        /// </summary>
        static bool IsIdentity(XElement obj, string strIdentity)
        {
            if (strIdentity == null)
                return false;
            string strObjectIdentity = Property(obj, "Identity") ?? "";
            return strObjectIdentity.Equals(strIdentity, StringComparison.OrdinalIgnoreCase)
                || strIdentity.Equals(Property(obj, "Name"), StringComparison.OrdinalIgnoreCase)
                || strIdentity.Equals(Property(obj, "Guid"), StringComparison.OrdinalIgnoreCase)
                || strObjectIdentity.EndsWith("\\" + strIdentity, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A filter of the form "Property -gt N" (or -lt, -eq), compared as numbers where both
        /// sides are, else as text.
        /// </summary>
        static bool FilterMatches(XElement obj, string strFilter)
        {
            // Only a single "Property operator value" comparison is read. Exchange filters also
            // take -and, -or, -like and more, which throw here.
            string[] parts = strFilter.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
                throw new InvalidOperationException("The filter '" + strFilter + "' is not supported.");

            string strValue = Property(obj, parts[0]);
            string strOperand = parts[2].Trim('"', '\'');
            if (strValue == null)
                return false;
            long lValue, lOperand;
            int iCompare = long.TryParse(strValue, out lValue) && long.TryParse(strOperand, out lOperand)
                ? lValue.CompareTo(lOperand)
                : string.Compare(strValue, strOperand, StringComparison.OrdinalIgnoreCase);

            switch (parts[1].ToLowerInvariant())
            {
                case "-gt": return iCompare > 0;
                case "-lt": return iCompare < 0;
                case "-eq": return iCompare == 0;
            }
            throw new InvalidOperationException("The operator '" + parts[1] + "' is not supported.");
        }

        static XElement NewObject(string strKind, string strIdentity, List<CommandText.Parameter> parameters)
        {
            XElement obj = new XElement(strKind, new XAttribute("Identity", strIdentity));
            foreach (CommandText.Parameter parameter in parameters)
                SetProperty(obj, parameter.Name, parameter.Value);
            return obj;
        }

        /// <summary>
        /// Property names match case-insensitively, as in PowerShell.
        /// </summary>
        static XAttribute Attribute(XElement obj, string strName)
        {
            return obj.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(strName, StringComparison.OrdinalIgnoreCase));
        }

        static string Property(XElement obj, string strName)
        {
            XAttribute attribute = Attribute(obj, strName);
            return attribute == null ? null : attribute.Value;
        }

        static void SetProperty(XElement obj, string strName, object value)
        {
            XAttribute attribute = Attribute(obj, strName);
            if (attribute != null)
                attribute.Value = ToText(value);
            else
                obj.SetAttributeValue(strName, ToText(value));
        }

        /// <summary>
        /// "True" and "False" are read as bool, whole numbers as int, the rest as strings.
        /// </summary>
        static PSObject ToPSObject(XElement obj)
        {
            PSObject result = new PSObject();
            foreach (XAttribute attribute in obj.Attributes())
            {
                bool bValue;
                int iValue;
                if (bool.TryParse(attribute.Value, out bValue))
                    result.Properties.Add(attribute.Name.LocalName, bValue);
                else if (int.TryParse(attribute.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out iValue))
                    result.Properties.Add(attribute.Name.LocalName, iValue);
                else
                    result.Properties.Add(attribute.Name.LocalName, attribute.Value);
            }
            return result;
        }

        static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
