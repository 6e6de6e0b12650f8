/*
 * Turns XML-like markup into a tree of Token objects that carry a label, a colour and a font
 * style, and renders that tree back into text with its ic: elements evaluated. Parser is a
 * backtracking recursive-descent parser: each parse method records where it started, consumes
 * input through Accept, and on failure returns RollBack(start), which restores _index and yields
 * null so the caller can try another rule. Init must run before Parse, because it sets the input
 * and clears per-run state; the static Parse, Evaluate and Diff helpers do this on a fresh
 * instance. Evaluate passes the text inside ic:value elements to an Evaluator and repeats
 * ic:lineitems bodies once per numbered line item. Diff returns the tokens of an edited text that
 * have no match among the previous text's tokens once the edit offset is applied.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace DrareNo.Base
{
	/// <summary>
	/// Holds the cursor over one input string; every Parse* method reads and moves _index, so calls
	/// on one instance must not overlap.
	/// </summary>
	public class Parser
	{
		private string _value;
		private int _index;
		private string _quote;
		/// <summary>
		/// Depth of the CDATA section being parsed; it is static, so its value is shared by every
		/// Parser instance, and a failed CDATA parse resets it to 0.
		/// </summary>
		private static int _cdataLevel;

		/// <summary>
		/// Names of open elements, innermost on top, which TryPop checks to stop the content loop
		/// at the matching close tag.
		/// </summary>
		private Stack<string> _elementNames;

		/// <summary>
		/// Memo of positions where ParseElementNode already failed, keyed by index, CDATA depth and
		/// quote, so backtracking does not reparse the same failed element over and over.
		/// </summary>
		private readonly HashSet<string> _failedElements = new HashSet<string>();

		/// <summary>
		/// Resets the cursor, the remembered quote style and the failure memo; _elementNames is not
		/// cleared here.
		/// </summary>
		public void Init(string value)
		{
			_value = value;
			_index = 0;
			_quote = null;
			_failedElements.Clear();
		}

		/// <summary>
		/// Builds a contentNode whose children are element nodes and dataNodes, where each dataNode
		/// groups the pcdata and cdataNode runs found between two elements; it runs until end of
		/// input or until TryPop sees the close tag of the innermost open element.
		/// </summary>
		public Token Parse()
		{
			var contentNode = new Token(_index, "contentNode", "");
			var dataNode = new Token(_index, "dataNode", "");
			var pcdata = new Token(_index, "pcdata", "");
			while (_index < _value.Length && !TryPop())
			{
				Token elementNode;
				if ((elementNode = ParseElementNode()) != null)
				{
					if (pcdata.Length > 0)
					{
						dataNode.Tokens.Add(pcdata);
					}

					if (dataNode.Length > 0)
					{
						contentNode.Tokens.Add(dataNode);
					}

					contentNode.Tokens.Add(elementNode);
					dataNode = new Token(_index, "dataNode", "");
					pcdata = new Token(_index, "pcdata", "");
					continue;
				}

				Token cdataNode;
				// CDATA is tried only outside a CDATA section, so nested "<![CDATA[" inside one is
				// read as plain text.
				if (_cdataLevel == 0)
				{
					if ((cdataNode = ParseCDataNode()) != null)
					{
						if (pcdata.Length > 0)
						{
							dataNode.Tokens.Add(pcdata);
						}

						dataNode.Tokens.Add(cdataNode);
						pcdata = new Token(_index, "pcdata", "");
						continue;
					}
				}

				// Text that starts no element or CDATA is taken up to the next '<' after the
				// current character, so a '<' that failed to open an element becomes text; for
				// "a<b" at 0 this takes "a" and moves to 1.
				var start = _value.IndexOf("<", _index + 1, System.StringComparison.Ordinal);
				var incr = start < 0 ? _value.Length - _index : start - _index;
				pcdata.Value = pcdata.Value + _value.Substring(_index, incr);
				_index = start < 0 ? _value.Length : start;
			}

			if (pcdata.Length > 0)
			{
				dataNode.Tokens.Add(pcdata);
			}

			if (dataNode.Length > 0)
			{
				contentNode.Tokens.Add(dataNode);
			}

			return contentNode;
		}

		/// <summary>
		/// Reads "&lt;![CDATA[" … "]]&gt;", adding parsed elements inside it as children and every
		/// other character to cdata tokens; with no "]]&gt;" before end of input, the depth resets
		/// to 0 and the whole attempt is rolled back.
		/// </summary>
		private Token ParseCDataNode()
		{
			var cdataNode = new Token(_index, "cdataNode", "");
			if (_cdataLevel == 0)
			{
				Token cdataStart;
				if ((cdataStart = ParseCDataStart()) != null)
				{
					_cdataLevel++;
					cdataNode.Tokens.Add(cdataStart);
					var cdata = new Token(_index, "cdata", "");
					// "]]>" is checked before elements at each step, so the first "]]>" always
					// ends the section.
					while (_index < _value.Length)
					{
						Token cdataEnd;
						if ((cdataEnd = ParseCDataEnd()) != null)
						{
							_cdataLevel--;
							if (cdata.Value.Length > 0)
							{
								cdataNode.Tokens.Add(cdata);
							}

							cdataNode.Tokens.Add(cdataEnd);
							return cdataNode;
						}

						Token elementNode;
						if ((elementNode = ParseElementNode()) != null)
						{
							if (cdata.Value.Length > 0)
							{
								cdataNode.Tokens.Add(cdata);
							}

							cdataNode.Tokens.Add(elementNode);
							cdata = new Token(_index, "cdata", "");
						}
						else
						{
							cdata.Value = cdata.Value + _value.Substring(_index++, 1);
						}
					}
				}
			}

			_cdataLevel = 0;
			return RollBack(cdataNode.Index);
		}

		private Token ParseCDataStart()
		{
			var cdataStart = new Token(_index, "cdataStart", "<![CDATA[")
			{
				Color = Color.Orange,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept("<![CDATA["))
			{
				return RollBack(cdataStart.Index);
			}

			return cdataStart;
		}

		private Token ParseCDataEnd()
		{
			var cdataEnd = new Token(_index, "cdataEnd", "]]>")
			{
				Color = Color.Orange,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept("]]>"))
			{
				return RollBack(cdataEnd.Index);
			}

			return cdataEnd;
		}

		/// <summary>
		/// Parses start tag, content and end tag into one elementNode; a self-closing tag yields an
		/// element with only the start tag.
		/// </summary>
		private Token ParseElementNode()
		{
			var elementNode = new Token(_index, "elementNode", null);
			// The quote and CDATA depth are part of the key because they change what ParseAttrNode
			// and Parse accept at the same index.
			var failKey = $"{_index}:{_cdataLevel}:{_quote}";
			if (_failedElements.Contains(failKey))
			{
				return null;
			}

			string elementName;
			bool empty;
			Token startTag;
			if ((startTag = ParseStartTag(out elementName, out empty)) != null)
			{
				elementNode.Tokens.Add(startTag);
				if (empty)
				{
					return elementNode;
				}

				// Pushing the name lets the nested Parse stop at this element's close tag; TryPop
				// pops it on a match, and Pop below removes it when the end tag is missing.
				Push(elementName);
				Token parse;
				if ((parse = Parse()) != null)
				{
					elementNode.Tokens.Add(parse);
				}

				Token endTag;
				if ((endTag = ParseEndTag(elementName)) != null)
				{
					elementNode.Tokens.Add(endTag);
					return elementNode;
				}

				Pop();
			}

			_failedElements.Add(failKey);
			return RollBack(elementNode.Index);
		}

		/// <summary>
		/// Accepts "&lt;name", attributes separated by whitespace, and then "/&gt;" (sets empty) or
		/// "&gt;"; elementName is returned even when the tag itself fails.
		/// </summary>
		private Token ParseStartTag(out string elementName, out bool empty)
		{
			elementName = "";
			empty = false;
			var startTag = new Token(_index, "startTag", null);
			var tag = new Token(_index, "tag", "<")
			{
				Color = Color.Blue,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept("<"))
			{
				return RollBack(startTag.Index);
			}

			startTag.Tokens.Add(tag);
			// The character after '<' must not be '!', '<', '/', '>' or a space, so comments,
			// CDATA and end tags are never read as start tags.
			if (!Except("!</> "))
			{
				return RollBack(startTag.Index);
			}

			var elementNameToken = new Token(_index, "elementName", "")
			{
				Color = Color.Red,
				Style = System.Drawing.FontStyle.Regular
			};
			// The name runs up to whitespace, '/' or '>'; a '<' inside it aborts the whole tag.
			while (_index < _value.Length && Except("\n\r\t />"))
			{
				if (!Except("<"))
				{
					return RollBack(startTag.Index);
				}

				elementNameToken.Value = elementNameToken.Value + _value.Substring(_index++, 1);
			}

			elementName = elementNameToken.Value;
			if (elementName.StartsWith("ic:"))
			{
				elementNameToken.Style = System.Drawing.FontStyle.Italic;
			}

			startTag.Tokens.Add(elementNameToken);
			Token spaces;
			// Each attribute needs whitespace before it; once whitespace is read but no attribute
			// follows, the next ParseSpaces finds nothing and the loop ends.
			while ((spaces = ParseSpaces()) != null)
			{
				startTag.Tokens.Add(spaces);
				Token attrNode;
				if ((attrNode = ParseAttrNode()) != null)
				{
					// An ic: element with any attribute is rejected as a start tag.
					if (elementName.StartsWith("ic:"))
					{
						return RollBack(startTag.Index);
					}

					startTag.Tokens.Add(attrNode);
				}
			}

			tag = new Token(_index, "tag", "/>")
			{
				Color = Color.Blue,
				Style = System.Drawing.FontStyle.Regular
			};
			if (Accept("/>"))
			{
				startTag.Tokens.Add(tag);
				empty = true;
				return startTag;
			}

			tag = new Token(_index, "tag", ">")
			{
				Color = Color.Blue,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept(">"))
			{
				return RollBack(startTag.Index);
			}

			startTag.Tokens.Add(tag);
			return startTag;
		}

		private Token ParseSpaces()
		{
			var spaces = new Token(_index, "spaces", "");
			while (_index < _value.Length)
			{
				if (Accept(" "))
				{
					spaces.Value += " ";
				}
				else if (Accept("\n"))
				{
					spaces.Value += "\n";
				}
				else if (Accept("\r"))
				{
					spaces.Value += "\r";
				}
				else
				{
					if (!Accept("\t"))
					{
						break;
					}

					spaces.Value += "\t";
				}
			}

			if (spaces.Length <= 0)
			{
				return RollBack(spaces.Index);
			}

			return spaces;
		}

		/// <summary>
		/// Parses name, an '=' run, and a quoted value; the value may hold element nodes, each
		/// wrapped in its own empty-valued pcdata token.
		/// </summary>
		private Token ParseAttrNode()
		{
			var attrNode = new Token(_index, "attrNode", null);
			var attrName = new Token(_index, "attrName", "")
			{
				Color = Color.Green,
				Style = System.Drawing.FontStyle.Regular
			};
			// The name runs up to whitespace or '=', so it can include characters such as '>' or
			// '/'.
			while (_index < _value.Length && (!IsXmlSpace(_value[_index]) && _value[_index] != '='))
			{
				attrName.Value = attrName.Value + _value.Substring(_index++, 1);
			}

			if (attrName.Value.Length < 1)
			{
				return RollBack(attrNode.Index);
			}

			attrNode.Tokens.Add(attrName);
			var equal = new Token(_index, "equal", "")
			{
				Color = Color.Green,
				Style = System.Drawing.FontStyle.Regular
			};
			// Whitespace and '=' are gathered into one token, which must contain at least one '=';
			// "a = 'x'" gives " = ".
			while (_index < _value.Length && (IsXmlSpace(_value[_index]) || _value[_index] == '='))
			{
				equal.Value = equal.Value + _value.Substring(_index++, 1);
			}

			if (equal.Value.Length < 1 || !equal.Value.Contains("="))
			{
				return RollBack(attrNode.Index);
			}

			attrNode.Tokens.Add(equal);
			string quote;
			// The first successful attribute fixes the quote character in _quote, and every later
			// attribute in this run must use the same one until Init resets it.
			if (_quote == null)
			{
				if (!Except("\""))
				{
					quote = "\"";
				}
				else if (!Except("'"))
				{
					quote = "'";
				}
				else
				{
					return RollBack(attrNode.Index);
				}
			}
			else
			{
				quote = _quote;
			}

			var quote1 = new Token(_index, "quote", quote)
			{
				Color = Color.Green,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept(quote))
			{
				return RollBack(attrNode.Index);
			}

			attrNode.Tokens.Add(quote1);
			var pcdata = new Token(_index, "pcdata", "");
			// The value ends at the first quote character; a value that reaches end of input
			// instead fails at the closing Accept.
			while (_index < _value.Length && _value[_index].ToString() != quote)
			{
				Token elementNode;
				if ((elementNode = ParseElementNode()) != null)
				{
					if (pcdata.Value.Length > 0)
					{
						attrNode.Tokens.Add(pcdata);
						pcdata = new Token(_index, "pcdata", "");
					}

					pcdata.Tokens.Add(elementNode);
					attrNode.Tokens.Add(pcdata);
					pcdata = new Token(_index, "pcdata", "");
				}
				else
				{
					pcdata.Value = pcdata.Value + _value.Substring(_index++, 1);
				}
			}

			attrNode.Tokens.Add(pcdata);
			var quote2 = new Token(_index, "quote", quote)
			{
				Color = Color.Green,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept(quote))
			{
				return RollBack(attrNode.Index);
			}

			attrNode.Tokens.Add(quote2);
			_quote = quote;
			return attrNode;
		}

		/// <summary>
		/// Accepts "&lt;/", the exact expected name, optional whitespace and "&gt;"; a different
		/// name rolls back, leaving the caller to pop the element.
		/// </summary>
		private Token ParseEndTag(string elementName)
		{
			var endTag = new Token(_index, "endTag", null);
			var tag = new Token(_index, "tag", "</")
			{
				Color = Color.Blue,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept("</"))
			{
				return RollBack(endTag.Index);
			}

			if (!Except("<>"))
			{
				return RollBack(endTag.Index);
			}

			endTag.Tokens.Add(tag);
			var elementNameToken = new Token(_index, "elementName", elementName)
			{
				Color = Color.Red,
				Style = elementName.StartsWith("ic:") ? System.Drawing.FontStyle.Italic : System.Drawing.FontStyle.Regular
			};
			if (!Accept(elementName))
			{
				return RollBack(endTag.Index);
			}

			endTag.Tokens.Add(elementNameToken);
			Token spaces;
			if ((spaces = ParseSpaces()) != null)
			{
				endTag.Tokens.Add(spaces);
			}

			tag = new Token(_index, "tag", ">")
			{
				Color = Color.Blue,
				Style = System.Drawing.FontStyle.Regular
			};
			if (!Accept(">"))
			{
				return RollBack(endTag.Index);
			}

			endTag.Tokens.Add(tag);
			return endTag;
		}

		/// <summary>
		/// Matches a literal at _index and moves past it only on a full match; input ending
		/// mid-literal fails.
		/// </summary>
		private bool Accept(string token)
		{
			var index = _index;
			foreach (var c in token)
			{
				if (index > _value.Length - 1)
				{
					return false;
				}

				if (_value[index++] != c)
				{
					return false;
				}
			}

			_index = index;
			return true;
		}

		/// <summary>
		/// True when a current character exists and is not one of tokens; it never moves _index.
		/// </summary>
		private bool Except(string tokens)
		{
			var index = _index;
			if (_index > _value.Length - 1)
			{
				return false;
			}

			_index = index;
			// LINQ Except yields distinct characters, so the count equals tokens.Length only if
			// tokens has no repeated characters and the current character is not among them.
			var result = tokens.Except($"{_value[_index]}").Count() == tokens.Length;
			return result;
		}

		private bool IsXmlSpace(char c)
		{
			return c == ' ' || c == '\n' || c == '\r' || c == '\t';
		}

		private void Push(string elementName)
		{
			if (_elementNames == null)
			{
				_elementNames = new Stack<string>();
			}

			_elementNames.Push(elementName);
		}

		private void Pop()
		{
			if (_elementNames == null)
			{
				return;
			}

			if (_elementNames.Count == 0)
			{
				return;
			}

			_elementNames.Pop();
		}

		/// <summary>
		/// Looks ahead for "&lt;/name" with optional whitespace before '&gt;' where name equals the
		/// innermost open element, and pops it on a match without moving _index.
		/// </summary>
		private bool TryPop()
		{
			if (_elementNames == null)
			{
				return false;
			}

			if (_elementNames.Count == 0)
			{
				return false;
			}

			var index = _index;
			if (index < _value.Length && _value[index++] != '<')
			{
				return false;
			}

			if (index < _value.Length && _value[index++] != '/')
			{
				return false;
			}

			var sb = new StringBuilder("");
			while (index < _value.Length && _value[index] != '>' && !IsXmlSpace(_value[index]))
			{
				sb.Append(_value[index++]);
			}

			while (index < _value.Length && IsXmlSpace(_value[index]))
			{
				index++;
			}

			if (index < _value.Length && _value[index] != '>')
			{
				return false;
			}

			if (sb.Length < 1)
			{
				return false;
			}

			if (_elementNames.Peek() == sb.ToString())
			{
				_elementNames.Pop();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Restores the cursor and returns null, so a failed rule can be written as return
		/// RollBack(start).
		/// </summary>
		private Token RollBack(int index)
		{
			_index = index;
			return null;
		}

		public static Token Parse(string text)
		{
			var instance = new Parser();
			instance.Init(text);
			return instance.Parse();
		}

		/// <summary>
		/// Parses text and renders the tree with ic: elements evaluated against fields.
		/// </summary>
		public static string Evaluate(string text, Evaluator evaluator, Dictionary<string, string> fields)
		{
			var instance = new Parser();
			instance.Init(text);
			return Parse(instance.Parse(), evaluator, fields);
		}

		/// <summary>
		/// Renders a token as its Value followed by the rendering of its children; ignore is true
		/// inside an unknown ic: element, so ic: elements nested there are output verbatim.
		/// </summary>
		private static string Parse(Token parent, Evaluator evaluator, Dictionary<string, string> fields, bool ignore = false)
		{
			if (parent.Label.Equals("elementNode"))
			{
				string elementName = null;
				foreach (var token in parent.Tokens)
				{
					if (token.Label.Equals("startTag"))
					{
						foreach (var t in token.Tokens)
						{
							if (t.Label.Equals("elementName"))
							{
								elementName = t.Value;
								break;
							}
						}

						break;
					}
				}

				if (elementName != null && elementName.StartsWith("ic:") && !ignore)
				{
					// The expression is the pcdata text of the element's data runs plus the
					// rendering of its nested elements; for
					// <ic:value>a<ic:value>b</ic:value></ic:value>, the inner result is joined to
					// "a" before evaluation.
					if (elementName.Equals("ic:value"))
					{
						var value = "";
						foreach (var token in parent.Tokens)
						{
							if (token.Label.Equals("contentNode"))
							{
								foreach (var t in token.Tokens)
								{
									if (t.Label.Equals("dataNode"))
									{
										foreach (var dt in t.Tokens)
										{
											if (dt.Label == "pcdata")
											{
												value += dt.Value;
											}
										}
									}
									else
									{
										value += Parse(t, evaluator, fields);
									}
								}
							}
						}

						return evaluator.Evaluate(value, fields);
					}

					// The body is rendered once per line number in ascending order, each time with
					// that line's field set; no numbered fields means an empty result.
					if (elementName.Equals("ic:lineitems"))
					{
						var lineItems = GetLineItems(fields);
						var sb = new StringBuilder();
						foreach (var token in parent.Tokens)
						{
							if (token.Label.Equals("contentNode"))
							{
								foreach (var e in lineItems.Keys)
								{
									var value = "";
									foreach (var t in token.Tokens)
									{
										if (t.Label.Equals("dataNode"))
										{
											foreach (var dt in t.Tokens)
											{
												if (dt.Label == "pcdata")
												{
													value += dt.Value;
												}
											}
										}
										else
										{
											value += Parse(t, evaluator, lineItems[e]);
										}
									}

									sb.Append(value);
								}
							}
						}

						return sb.ToString();
					}

					// Any other ic: element is replaced by its rendered content without tags; a
					// self-closing one has no contentNode and falls through to verbatim output.
					foreach (var token in parent.Tokens)
					{
						if (token.Label.Equals("contentNode"))
						{
							return Parse(token, evaluator, fields, true);
						}
					}
				}
			}

			var result = parent.Value;
			foreach (var token in parent.Tokens)
			{
				result += Parse(token, evaluator, fields, ignore);
			}

			return result;
		}

		/// <summary>
		/// Splits fields into line items by a "#number" suffix:
		/// {"qty#1":"2","qty#2":"5","customer":"X"} gives
		/// {1:{qty:2,customer:X},2:{qty:5,customer:X}}.
		/// </summary>
		public static SortedDictionary<int, Dictionary<string, string>> GetLineItems(Dictionary<string, string> fields)
		{
			var lineFields = new SortedDictionary<int, Dictionary<string, string>>();
			var generalFields = new Dictionary<string, string>();
			foreach (var term in fields.Keys)
			{
				// The last '#' counts and must not be first, so "#3" and "a#x" stay general
				// fields.
				var hashPos = term.LastIndexOf('#');
				if (hashPos > 0 && int.TryParse(term.Substring(hashPos + 1), out var counter))
				{
					if (!lineFields.ContainsKey(counter))
					{
						lineFields.Add(counter, new Dictionary<string, string>());
					}

					// Keys such as "a#1" and "a#01" map to the same line and name, so the one
					// enumerated later wins.
					if (lineFields[counter].ContainsKey(term.Substring(0, hashPos)))
					{
						lineFields[counter][term.Substring(0, hashPos)] = fields[term];
					}
					else
					{
						lineFields[counter].Add(term.Substring(0, hashPos), fields[term]);
					}
				}
				else
				{
					generalFields.Add(term, fields[term]);
				}
			}

			// General fields are copied into each line only where the line has no field of the
			// same name.
			foreach (var i in lineFields.Keys)
			{
				foreach (var f in generalFields)
				{
					if (!lineFields[i].ContainsKey(f.Key))
					{
						lineFields[i].Add(f.Key, f.Value);
					}
				}
			}

			return lineFields;
		}

		/// <summary>
		/// Builds an ic:value element whose expression reads the named field; the name is inserted
		/// as given.
		/// </summary>
		public static string GetFieldRefExpr(string fieldName)
		{
			return $"<ic:value>fields[\"{fieldName}\"]</ic:value>";
		}

		public static string GetVariableRefExpr(string varName)
		{
			return $"<ic:value>{varName}</ic:value>";
		}

		/// <summary>
		/// Locates the edit between two texts, given the cursor pos in the new text: change is -1
		/// for insertion, 1 for removal, 0 for replacement, with start and length giving the
		/// changed span.
		/// </summary>
		private static void Compare(string oldValue, string newValue, int pos, out int change, out int start, out int length)
		{
			var diff = newValue.Length - oldValue.Length;

			// For old "abc", new "abXc", pos 3: the first mismatch is at 2, capped at pos-diff, so
			// start=2, length=1.
			if (diff > 0) //added chars
			{
				var index = 0;
				foreach (var c in oldValue)
				{
					if (c != newValue[index++] || index > pos - diff)
					{
						index--;
						break;
					}
				}

				change = -1;
				start = index;
				length = pos - start;
				return;
			}

			// For old "abXc", new "abc", pos 2: the first mismatch is at 2, so start=2 and length
			// is the 1 removed character.
			if (diff < 0) //removed chars
			{
				var index = 0;
				foreach (var c in newValue)
				{
					if (c != oldValue[index++] || index > pos)
					{
						index--;
						break;
					}
				}

				change = 1;
				start = index;
				length = -diff;
				return;
			}

			if (newValue == oldValue) //nothing changed
			{
				change = 0;
				start = -1;
				length = 0;
				return;
			}

			//same length with differences
			var a = 0;
			foreach (var c in oldValue)
			{
				if (c != newValue[a++])
				{
					break;
				}
			}

			// The loop leaves a one past the first mismatch; for old "abcd", new "aXYd", pos 3,
			// start is 1.
			start = a - 1;
			var n = newValue.Substring(start, pos - start);
			var o = oldValue.Substring(start, pos - start);
			a = n.Length - 1;
			// Scanning back from pos finds the last differing character, so "XY" against "bc"
			// gives length 2.
			for (var i = a; i >= 0; i--)
			{
				if (n[i] == o[i])
				{
					continue;
				}

				a = i + 1;
				break;
			}

			change = 0;
			length = a;
		}

		/// <summary>
		/// Flattens a tree depth-first; ignoreEmpty applies to the root only, and descendants with
		/// a null or empty Value are always skipped.
		/// </summary>
		private static void ToList(Token root, List<Token> list, bool ignoreEmpty = true)
		{
			if (!string.IsNullOrEmpty(root.Value) || !ignoreEmpty)
			{
				list.Add(root);
			}

			foreach (var token in root.Tokens)
			{
				ToList(token, list);
			}
		}

		/// <summary>
		/// Returns the new text's valued tokens with no equal token in the old text, or all of them
		/// when oldValue is null or empty.
		/// </summary>
		public static List<Token> Diff(string oldValue, string newValue, int pos)
		{
			var newTree = Parse(newValue);
			var newList = new List<Token>();
			ToList(newTree, newList);
			if (string.IsNullOrEmpty(oldValue))
			{
				return newList;
			}

			Compare(oldValue, newValue, pos, out var diff, out var start, out var length);
			var oldTree = Parse(oldValue);
			var oldList = new List<Token>();
			ToList(oldTree, oldList);
			// Offsets map new positions back to old ones: after inserting 1 char at 2, a token at
			// 3 gets Offset 1 and compares as index 2; after a removal, tokens at or after start
			// get a negative Offset.
			foreach (var token in newList)
			{
				if (diff == 0)
				{
					token.Offset = 0;
				}
				else if (diff < 0)
				{
					token.Offset = token.Index >= start + length ? length : 0;
				}
				else
				{
					token.Offset = token.Index >= start ? -length : 0;
				}
			}

			foreach (var token in oldList)
			{
				token.Offset = 0;
			}

			// Except also drops tokens equal under TokenComparer to an earlier one in newList.
			return newList.Except(oldList, new TokenComparer()).ToList();
		}
	}

	/// <summary>
	/// One node of the parse tree: a labelled span starting at Index whose text is its Value plus
	/// its children's text, with display colour and style.
	/// </summary>
	public class Token
	{
		public string Label;
		public string Value;
		public List<Token> Tokens = new List<Token>();

		public Color Color = Color.Black;
		public System.Drawing.FontStyle Style;

		internal int Index;
		/// <summary>
		/// Set only by Parser.Diff so that Index - Offset gives the position to compare with the
		/// old text.
		/// </summary>
		internal int Offset;

		public Token(int index, string label, string value)
		{
			Index = index;
			Label = label;
			Value = value;
		}

		public override string ToString()
		{
			var sb = new StringBuilder()
				.Append("[Label: " + Label + ", ")
				.Append("Value: " + Value?.Replace("\n", " ") + ", ")
				.Append($"Index: {Index}, ")
				.Append($"Offset: {Offset}]");
			return sb.ToString();
		}

		public string ToTreeString()
		{
			return ToTree(this);
		}

		public string ToSequenceString()
		{
			return ToSequence(this);
		}

		/// <summary>
		/// Sums Value lengths over the whole subtree; null values count as 0.
		/// </summary>
		public int Length => Measure(this, 0);

		public int StartIndex => Index;

		/// <summary>
		/// One before StartIndex when Length is 0.
		/// </summary>
		public int EndIndex => StartIndex + Length - 1;

		private static int Measure(Token parent, int length)
		{
			var thisLength = 0;
			if (!string.IsNullOrEmpty(parent.Value))
			{
				thisLength = parent.Value.Length;
			}

			foreach (var token in parent.Tokens)
			{
				thisLength += Measure(token, 0);
			}

			return length + thisLength;
		}

		private static string ToTree(Token token, StringBuilder sb = null, int level = 0)
		{
			if (sb == null)
			{
				sb = new StringBuilder();
			}

			sb.Append($"{token}");

			if (token.Tokens == null || token.Tokens.Count <= 0)
			{
				return sb.ToString();
			}

			foreach (var t in token.Tokens)
			{
				sb.Append("\n");
				for (var i = 0; i < level + 1; i++)
				{
					sb.Append("\t");
				}

				ToTree(t, sb, level + 1);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Writes valued tokens on new lines; level grows with each valued child, so indentation
		/// keeps deepening along the sequence.
		/// </summary>
		private static string ToSequence(Token token, StringBuilder sb = null, int level = 0)
		{
			if (sb == null)
			{
				sb = new StringBuilder();
			}

			sb.Append($"{token}]");

			if (token.Tokens == null || token.Tokens.Count <= 0)
			{
				return sb.ToString();
			}

			foreach (var t in token.Tokens)
			{
				if (!string.IsNullOrEmpty(t.Value))
				{
					sb.Append("\n");
					for (var i = 0; i < level + 1; i++)
					{
						sb.Append("\t");
					}

					level += 1;
				}

				ToSequence(t, sb, level);
			}

			return sb.ToString();
		}
	}

	/// <summary>
	/// Treats tokens as equal when label, value and Index - Offset match, with null label or value
	/// matching only null.
	/// </summary>
	public class TokenComparer : IEqualityComparer<Token>
	{
		public bool Equals(Token x, Token y)
		{
			if (ReferenceEquals(x, y))
			{
				return true;
			}

			if (x == null || y == null)
			{
				return false;
			}

			if (x.Label == null && y.Label != null || x.Label != null && y.Label == null)
			{
				return false;
			}

			if (x.Value == null && y.Value != null || x.Value != null && y.Value == null)
			{
				return false;
			}

			if (x.Label == null && y.Label == null || x.Label.Equals(y.Label))
			{
				if ((x.Value == null && y.Value == null || x.Value.Equals(y.Value)) && (x.Index - x.Offset).Equals(y.Index - y.Offset))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// XOR of the same three parts Equals compares, so equal tokens hash alike.
		/// </summary>
		public int GetHashCode(Token obj)
		{
			var hashLabel = obj.Label == null ? 0 : obj.Label.GetHashCode();
			var hashValue = obj.Value == null ? 0 : obj.Value.GetHashCode();
			var hashIndex = (obj.Index - obj.Offset).GetHashCode();
			return hashLabel ^ hashValue ^ hashIndex;
		}
	}

	/// <summary>
	/// Produces numbered variants of a file name: "report.pdf" gives "report_1.pdf", then
	/// "report_2.pdf".
	/// </summary>
	public class Renamer
	{
		private readonly string _nameWithoutExtension;
		private readonly string _extension;
		private int _counter;

		private Renamer(string objectName)
		{
			_nameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(objectName);
			_extension = System.IO.Path.GetExtension(objectName) ?? "";
			_counter = 1;
		}

		/// <summary>
		/// Rejects a null or empty name; any directory part is dropped by
		/// Path.GetFileNameWithoutExtension.
		/// </summary>
		public static Renamer Init(string objectName)
		{
			if (string.IsNullOrEmpty(objectName))
			{
				throw new System.Exception("Object name cannot be null or empty");
			}

			return new Renamer(objectName);
		}

		/// <summary>
		/// Each call uses the current counter and then increments it.
		/// </summary>
		public string Next()
		{
			return $"{_nameWithoutExtension}_{_counter++}{_extension}";
		}
	}
}
