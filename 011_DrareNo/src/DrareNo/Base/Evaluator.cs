using System.Collections.Generic;

namespace DrareNo.Base
{
    /// <summary>
    /// The expression evaluator of rules and name templates.
    /// </summary>
    public class Evaluator : Scripting.Evaluator
    {
        public Dictionary<string, object> Variables
        {
            get { return variables; }
            set { variables = value; }
        }
    }
}
