using System;
using System.Text;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Collections.Generic;

namespace Scripting
{
	/// <summary>
	/// Compiles a C# expression into the static method Script.Expression.Evaluate and caches its
	/// MethodInfo, keyed by the full generated source.
	/// </summary>
	public class Evaluator
	{
		public Dictionary<string, object> variables;
		private Dictionary<string, MethodInfo> cache;
        private List<string> files = new List<string>();
		
		public Evaluator(){
		}
		
		public Evaluator(Dictionary<string, object> variables){
			this.variables = variables;
		}

        public Evaluator(Dictionary<string, object> variables, IEnumerable<string> files) {
            this.variables = variables;
            this.SetFiles(files);
        }

        /// <summary>
        /// Replaces the list; null leaves it empty.
        /// </summary>
        public void SetFiles(IEnumerable<string> files) {
            this.files.Clear();
            if (files == null)
                return;

            foreach (string file in files)
                this.files.Add(file);
        }

		public bool TryGetValue(string name, out object value){
			if(variables == null){
				value = null;
				return false;
			}
			return variables.TryGetValue(name, out value);
		}
		
		private readonly string headerCSharp = "using System;\r\n" +
			"using System.Collections.Generic;\r\n" +
			"namespace Script\r\n" +
			"{\r\n" +
			"public class Expression\r\n" +
			"{\r\n" +
			"public static ";
		
		private object Run(string type, string function, string expression, object fields, bool execute){
			if(cache == null){
				cache = new Dictionary<string, MethodInfo>();
			}
			StringBuilder sb = new StringBuilder();
			if(variables != null){
				foreach(KeyValuePair<string, object> ent in variables){
					// Each variable becomes a string local of the same name. Keys must be valid
					// identifiers and values strings, or compilation or the cast fails.
					sb.AppendFormat("string {0} = (string)variables[\"{1}\"];\r\n", ent.Key, ent.Key);
				}
			}
            sb.AppendFormat("return {0};", expression);

            var separator = function.IndexOf('(');
			var functionName = function.Remove(separator);
			
			// The method's return type is the type argument, so "bool" needs a bool expression.
			// The ';' after the body is an empty statement.
			string part1 = string.Format("{0}{1} {2} {{ {3}; }}\r\n}}\r\n}}\r\n", headerCSharp, type, function, sb);
			
			MethodInfo method = null;
			// Changing the type, the expression or any variable name gives a new key and a fresh
			// compile. Cache hits are used only when executing.
			if(cache.ContainsKey(part1)){
				if(execute){
					method = cache[part1];
					if(method != null){
						// Argument order must match the parameter list in function: fields,
						// variables, files.
						return method.Invoke(null, new object[]{fields, variables, files});
					}
				}
			}
			CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
			CompilerParameters p = new CompilerParameters();
			p.WarningLevel = 4;
			p.GenerateInMemory = true;

            CompilerResults r = provider.CompileAssemblyFromSource(p, new string[]{part1});
			
			StringBuilder fixarray;
			if(r.Errors.HasErrors){
                fixarray = new StringBuilder("Compiling expression: ");
				fixarray.AppendFormat("'{0}'", expression);
				fixarray.AppendLine();
				foreach(CompilerError e in r.Errors){
					fixarray.AppendFormat("({0}, {1}): error: {2}\n", e.Line, e.Column, e.ErrorText);
				}
                System.Diagnostics.Trace.WriteLine(fixarray);
                System.Diagnostics.Trace.WriteLine(part1);
                throw new Exception("Error in expression " + expression);
            }
			
			// Validation stops here, so it never caches. It returns true only when compilation
			// succeeded; errors throw instead.
			if(!execute)
				return true;
			
			Assembly assembly = r.CompiledAssembly;
			
			Type evaluator = assembly.GetType("Script.Expression");
			method = evaluator.GetMethod(functionName);
			cache.Add(part1, method);

			
			return method.Invoke(null, new object[]{fields, variables, files});
		}
		
		public bool Validate(string expression, Dictionary<string, string> fields){
			return (bool)Run("string", "Evaluate(Dictionary<string,string> fields, Dictionary<string, object> variables, List<string> files)", expression, fields, false);
		}
		
		public bool ValidateBool(string expression, Dictionary<string, string> fields){
			return (bool)Run("bool", "Evaluate(Dictionary<string,string> fields, Dictionary<string, object> variables, List<string> files)", expression, fields, false);
		}
		
		public string Evaluate(string expression, Dictionary<string, string> fields){
			// Empty input returns "" without compiling; EvaluateBool has no such shortcut.
			if(string.IsNullOrEmpty(expression)){
				return "";
			}
			return (string)Run("string", "Evaluate(Dictionary<string,string> fields, Dictionary<string, object> variables, List<string> files)", expression, fields, true);
		}
		
		public bool EvaluateBool(string expression, Dictionary<string, string> fields){
			return (bool)Run("bool", "Evaluate(Dictionary<string,string> fields, Dictionary<string, object> variables, List<string> files)", expression, fields, true);
		}		
	}
}
