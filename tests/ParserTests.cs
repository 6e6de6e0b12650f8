using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
            Assert.Equal("<a b=\"x doc y\"/>", Parser.Evaluate("<a b=\"x <ic:value>name</ic:value> y\"/>", evaluator, fields));
        }

        [Fact(Timeout = 20000)]
        public async Task UnclosedTagsStayText()
        {
            var text = string.Concat(Enumerable.Repeat("<a>", 40));
            Assert.Equal(text, await Task.Run(() => Parser.Evaluate(text, new Evaluator(), new Dictionary<string, string>())));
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
