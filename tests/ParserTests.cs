using System.Collections.Generic;
using DrareNo.Base;
using Xunit;

namespace Backend.Tests
{
    public class ParserTests
    {
        [Fact]
        public void EvaluatesValuesOverFieldsAndVariables()
        {
            var evaluator = new Evaluator { Variables = new Dictionary<string, object> { { "name", "doc" } } };
            var fields = new Dictionary<string, string> { { "Invoice", "42" } };
            Assert.Equal("doc_42.pdf", Parser.Evaluate("<ic:value>name + \"_\" + fields[\"Invoice\"]</ic:value>.pdf", evaluator, fields));
        }

        [Fact]
        public void RepeatsLineItemsPerLine()
        {
            var fields = new Dictionary<string, string> { { "Qty#2", "5" }, { "Qty#1", "3" }, { "Cur", "EUR" } };
            var text = "<ic:lineitems><ic:value>fields[\"Qty\"] + fields[\"Cur\"]</ic:value>;</ic:lineitems>";
            Assert.Equal("3EUR;5EUR;", Parser.Evaluate(text, new Evaluator(), fields));
        }

        [Fact]
        public void EvaluatesConditions()
        {
            var evaluator = new Evaluator { Variables = new Dictionary<string, object> { { "type", "Invoice" } } };
            var fields = new Dictionary<string, string> { { "Total", "120" } };
            Assert.True(evaluator.EvaluateBool("type.Equals(\"Invoice\") && int.Parse(fields[\"Total\"]) > 100", fields));
            Assert.False(evaluator.EvaluateBool("type.Equals(\"Order\")", fields));
            Assert.Throws<System.Exception>(() => evaluator.EvaluateBool("type +", fields));
        }

        [Fact]
        public void RenamerNumbersCopies()
        {
            var renamer = Renamer.Init("report.txt");
            Assert.Equal("report_1.txt", renamer.Next());
            Assert.Equal("report_2.txt", renamer.Next());
            Assert.Throws<System.Exception>(() => Renamer.Init(""));
        }
    }
}
