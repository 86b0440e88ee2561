// Stand-in for SMath Studio's plug-in API (the host program, on no registry): only the members that the
// SQLite plug-in, its example host and its tests use. Expressions are kept as terms in reverse Polish order;
// text handed to TermsConverter is taken as one operand, not parsed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SMath.Manager {

    public class SessionProfile { }

    public interface IPlugin : IDisposable {
        void Initialize();
    }

    public interface IPluginHandleEvaluation : IPlugin {
        SMath.Math.TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
    }

    public interface IPluginLowLevelEvaluationFast : IPlugin {
        bool TryEvaluateExpression(SMath.Math.Entry value, SMath.Math.Store context, out SMath.Math.Entry result);
    }
}

namespace SMath.Math {

    public enum TermType { Operand, Function }
    public enum FunctionSections { Programming }
    public enum ArgumentSections { String }

    public record ArgumentInfo(ArgumentSections Section, bool Required);
    public record TermInfo(string Text, TermType Type, string Description, FunctionSections Section, bool Visible, ArgumentInfo[] Arguments);
    public record Term(string Text, TermType Type, int ArgsCount);

    public static class Functions {
        public const string Mat = "mat";
        public const string Matrix = "matrix";
    }

    public class Store {
        public string FileName { get; set; }
    }

    public class Entry {
        public string Text { get; private set; }
        public TermType Type { get; private set; }
        public Entry[] Items { get; private set; }
        public int ArgsCount { get { return Items.Length; } }

        // each function term takes its ArgsCount operands from the entries built before it
        public static Entry Create(Term[] terms) {
            var stack = new Stack<Entry>();
            foreach (var term in terms) {
                var items = new Entry[term.Type == TermType.Function ? term.ArgsCount : 0];
                for (int i = items.Length - 1; i >= 0; i--)
                    items[i] = stack.Pop();
                stack.Push(new Entry { Text = term.Text, Type = term.Type, Items = items });
            }
            return stack.Single();
        }

        public override string ToString() {
            return Type == TermType.Function ? Text + "(" + string.Join(", ", Items.Select(x => x.ToString())) + ")" : Text;
        }
    }

    public static class Computation {
        public static Entry Preprocessing(Entry value, Store context) { return value; }
    }

    public static class TermsConverter {
        public static Term[] ToTerms(string text) { return new[] { new Term(text, TermType.Operand, 0) }; }
    }
}

namespace SMath.Math.Numeric {

    public class TNumber {
        public readonly RealNumber obj;
        public TNumber(double value) { obj = new RealNumber(value); }
    }

    public record RealNumber(double Value) {
        public SMath.Math.Term[] ToTerms() { return SMath.Math.TermsConverter.ToTerms(Value.ToString(CultureInfo.InvariantCulture)); }
    }
}
