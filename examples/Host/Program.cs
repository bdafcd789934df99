// Example host: plays the studio that loads the provider. It creates the provider, holds it as
// ICollaborationProvider and runs one command a line from standard input: a member's name and its
// arguments, printing what the call returns (a list one item a line). It ends on "quit" or end of input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SourceControl;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            ICollaborationProvider provider = new CTFS2010CollaborationProvider();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                if (words.Count == 0)
                    continue;
                try
                {
                    Run(provider, words[0], words.Skip(1).ToArray());
                }
                catch (Exception ex)
                {
                    Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine("error: " + inner.Message);
                }
            }
        }

        /// <summary>
        /// Calls the member of that name whose parameters take the arguments: a property is read
        /// without an argument and set with one; among methods with as many parameters, those taking
        /// more lists come first when an argument holds a comma, last otherwise.
        /// </summary>
        static void Run(ICollaborationProvider provider, string name, string[] args)
        {
            PropertyInfo property = typeof(ICollaborationProvider).GetProperty(name);
            if (property != null)
            {
                if (args.Length == 0)
                    Print(property.GetValue(provider));
                else
                    property.SetValue(provider, Convert(args[0], property.PropertyType));
                return;
            }
            bool lists = args.Any(a => a.Contains(","));
            IEnumerable<MethodInfo> methods = typeof(ICollaborationProvider).GetMethods()
                .Where(m => m.Name == name && m.GetParameters().Length == args.Length)
                .OrderBy(m => m.GetParameters().Count(p => p.ParameterType.IsGenericType) * (lists ? -1 : 1));
            foreach (MethodInfo method in methods)
            {
                object[] values;
                try
                {
                    values = method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
                }
                catch (FormatException)
                {
                    continue;
                }
                object result = method.Invoke(provider, values);
                if (method.ReturnType != typeof(void))
                    Print(result);
                return;
            }
            Console.WriteLine("error: no member " + name + " takes " + args.Length + " argument(s)");
        }

        static object Convert(string text, Type type)
        {
            if (text == "null" && !type.IsValueType)
                return null;
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type == typeof(int))
                return int.Parse(text);
            if (type == typeof(List<string>))
                return text.Split(',').ToList();
            if (type == typeof(List<int>))
                return text.Split(',').Select(int.Parse).ToList();
            throw new FormatException(type.Name);
        }

        /// <summary>Prints a value, a dictionary as "key=value" lines, a list one item a line.</summary>
        static void Print(object value)
        {
            if (value == null)
                Console.WriteLine("null");
            else if (value is IDictionary)
                foreach (DictionaryEntry entry in (IDictionary)value)
                    Console.WriteLine(entry.Key + "=" + entry.Value);
            else if (value is IEnumerable && !(value is string))
                foreach (object item in (IEnumerable)value)
                    Print(item);
            else
            {
                // Workspaces and other server objects print their name.
                PropertyInfo named = value.GetType().GetProperty("Name");
                Console.WriteLine(named != null && !(value is Enum) ? named.GetValue(value) : value);
            }
        }
    }
}
