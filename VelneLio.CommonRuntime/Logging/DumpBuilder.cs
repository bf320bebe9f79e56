/*
 * Renders any object as indented, roughly JSON-like text for logging. Strings and chars are quoted
 * and escaped, arrays and ExpandoObjects become bracketed or braced blocks, and other objects list
 * their public instance properties. Each nested value is wrapped in a GraphRef that points to its
 * parent, so one recursive Reflect call can spot cycles along the current path. Primitive-like
 * values are written with their ToString text.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Text;

namespace VelneLio.CommonRuntime.Logging
{
	public static class DumpBuilder
	{
		/// <summary>
		/// These entries pair by index with EscapeCharReplacements. The backslash is handled first,
		/// so backslashes added by later replacements are not doubled again; a newline becomes
		/// backslash-n rather than three characters.
		/// </summary>
		private static readonly string[] EscapeChars              = {"\\", "\r", "\n", "\t", "\"", "'"};
		private static readonly string[] EscapeCharReplacements   = {"\\\\", "\\r", "\\n", "\\t", "\\\"", "\\'"};

		/// <summary>
		/// Each node links a visited value back toward the root, and its PropName, when set, labels
		/// the output line.
		/// </summary>
		private sealed class GraphRef
		{
			public GraphRef(GraphRef parent, Object obj, String propName)
			{
				Parent = parent;
				Value = obj;
				PropName = propName;
			}

			public Object Value { get; }
			public GraphRef Parent { get; }
			public String PropName { get; }
		}

		public static String Dump(Exception x, bool omitTypeNames = false)
		{
			StringBuilder sb = new StringBuilder();
			Reflect(sb, x, omitTypeNames);
			return sb.ToString();
		}

		public static String Dump(Object x, Boolean omitTypeNames)
		{
			StringBuilder sb = new StringBuilder();
			Reflect(sb, x, omitTypeNames);
			return sb.ToString();
		}

		private static void Reflect(StringBuilder sb, Object obj, Boolean omitTypeNames)
		{
			Reflect(sb, new GraphRef(null, obj, null), 0, omitTypeNames);
		}

		/// <summary>
		/// Writes one value at the given tab depth and recurses with depth + 1 for its children. A
		/// reference value already among its ancestors writes nothing at all, not even indentation.
		/// </summary>
		private static void Reflect(StringBuilder sb, GraphRef obj, Int32 indent, Boolean omitTypeNames)
		{
			// Prevent cyclic references: checked reference objects
			if (!(obj.Value is ValueType))
				for (GraphRef parent = obj.Parent; parent != null; parent = parent.Parent)
					if (parent.Value == obj.Value)
						return;

			sb.Append('\t', indent);
			if (!String.IsNullOrEmpty(obj.PropName))
			{
				sb.Append(obj.PropName);
				sb.Append(" = ");
			}

			int newIndent = indent + 1;

			// null
			if (obj.Value == null)                               { sb.Append("null"); return; }
			
			// string
			if (obj.Value is String)                             { sb.Append("\"" + Escape((String)obj.Value) + "\""); return; }
			
			// char
			if (obj.Value is Char)                               { sb.Append("'" + Escape(new String((Char)obj.Value, 1)) + "'"); return; }
			
			// array
			if (obj.Value is System.Array) {
				// Each element goes on its own unnamed line, with a comma after every element but
				// the last.
				Array coll = (Array)obj.Value;
				sb.Append("\r\n");
				sb.Append('\t', indent);
				sb.Append("[\r\n");
				for (Int32 i = 0; i < coll.Length; i++)
				{
					Reflect(sb, new GraphRef(obj, coll.GetValue(i), null), newIndent, omitTypeNames);
					if (i < coll.Length - 1) sb.Append(',');
					sb.Append("\r\n");
				}
				sb.Append('\t', indent);
				sb.Append("]\r\n");
				return;
			}

			// ExpandoObject dictionary
			if (obj.Value is ExpandoObject)
			{
				// The object is read through its dictionary interface, so each member prints as
				// key = value; cur counts entries to drop the trailing comma.
				IDictionary<String, Object> dict = (ExpandoObject)obj.Value;
				sb.Append("\r\n");
				sb.Append('\t', indent);
				sb.Append("{\r\n");
				int cur = 0;
				foreach (var kvp in dict) {
					Reflect(sb, new GraphRef(obj, kvp.Value, kvp.Key), newIndent, omitTypeNames);
					if (cur < dict.Count - 1) sb.Append(',');
					sb.Append("\r\n");
					++cur;
				}
				sb.Append('\t', indent);
				sb.Append("}");
				return;
			}

			// type
			if (obj.Value is Type)                               { sb.Append("Type: "); sb.Append(((Type)obj.Value).FullName); return; }

			// member info
			if (obj.Value is MemberInfo)                         { sb.Append(obj.Value.GetType().Name); sb.Append(": "); sb.Append(((MemberInfo)obj.Value).Name); return; }

			// object
			if (Convert.GetTypeCode(obj.Value) == TypeCode.Object)
			{
				// Values that report another type code, such as numbers, bools, DateTime or enums,
				// skip this block and are written through their ToString text.
				Type type = obj.Value.GetType();
				
				if (!omitTypeNames) sb.Append(type.Name);
				// Only depths 0 to 3 expand properties, which bounds output on deep graphs. Deeper
				// objects print just their type name, or nothing when omitTypeNames is set.
				if (indent <= 3)
				{
					sb.Append("\r\n");
					sb.Append('\t', indent);
					sb.Append("{\r\n");
					PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
					for (Int32 i = 0; i < properties.Length; i++)
					{
						PropertyInfo property = properties[i];
						// Indexers need arguments and are skipped. A throwing getter leaves a
						// placeholder naming the exception type instead of aborting the dump.
						if (property.GetIndexParameters().Length == 0)
						{
							try                  { Reflect(sb, new GraphRef(obj, property.GetValue(obj.Value, null), property.Name), newIndent, omitTypeNames); }
							catch (Exception ex) { sb.Append("<Error getting property value ("); sb.Append(ex.GetType().Name);  sb.Append(")>"); }
							if (i < properties.Length - 1) sb.Append(',');
							sb.Append("\r\n");
						}
					}
					sb.Append('\t', indent);
					sb.Append("}");
					return;
				}
			}
			else
				sb.Append(obj.Value);
		}

		private static String Escape(String input)
		{
			StringBuilder sb = new StringBuilder(input);
			for (int i = 0; i < EscapeChars.Length; i++)
				sb.Replace(EscapeChars[i], EscapeCharReplacements[i]);
			return sb.ToString();
		}
	}
}
