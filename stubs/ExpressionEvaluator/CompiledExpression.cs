// A small stand-in for the ExpressionEvaluator package, written from this project's callers
// (the column defaults ListManager evaluates); only the members they call. It evaluates member
// chains and calls: names, dots, calls with arguments, strings in ' or ", numbers.
//   DateTime.Now()   a call on a property gives the property's value
//   User.Id          a member that is no property or field calls the parameterless method
//   ConvertHelper.ConvertToFriendlyUrl(ContentHelper.GetCurrentColumn('Title'))
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ExpressionEvaluator
{
    /// <summary>
    /// Evaluates one expression text in three steps: the text is parsed into a tree of nodes, the
    /// tree is turned into nested delegates, and those delegates are invoked. Eval compiles on
    /// first use and Compile parses if nothing was parsed yet, so calling Eval alone is enough.
    /// Names are looked up in the registered dictionary when the expression is compiled, so each
    /// registration must come before the first Eval. Members are found by reflection on every
    /// evaluation.
    /// </summary>
    public class CompiledExpression
    {
        private readonly string _text;
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        private int _position;
        private Node _root;
        private Func<object> _compiled;

        public CompiledExpression(string text)
        {
            _text = text ?? string.Empty;
        }

        // System types reachable by name for their static members.
        public void RegisterDefaultTypes()
        {
            foreach (var type in new[] { typeof(DateTime), typeof(Math), typeof(Convert), typeof(string), typeof(Guid) })
            {
                _names[type.Name] = type;
            }
        }

        // The name stands for the instance.
        public void RegisterType(string name, object instance)
        {
            _names[name] = instance;
        }

        public void Parse()
        {
            _position = 0;
            _root = ParseChain();
            SkipSpace();
            // Any text left after one member chain, such as an operator, throws a FormatException
            // here. The ExpressionEvaluator package parses C# operators, but this stub does not.
            if (_position < _text.Length)
            {
                throw Error("unexpected '" + _text[_position] + "'");
            }
        }

        public void Compile()
        {
            if (_root == null)
            {
                Parse();
            }
            _compiled = Compile(_root);
        }

        public object Eval()
        {
            if (_compiled == null)
            {
                Compile();
            }
            return _compiled();
        }

        private class Node
        {
            public bool IsLiteral;
            public object Value;
            public Node Target;
            public string Name;
            public List<Node> Arguments;
        }

        private Node ParseChain()
        {
            var node = ParsePrimary();
            SkipSpace();
            while (_position < _text.Length && _text[_position] == '.')
            {
                _position++;
                node = new Node { Target = node, Name = ParseName(), Arguments = ParseArguments() };
                SkipSpace();
            }
            return node;
        }

        private Node ParsePrimary()
        {
            SkipSpace();
            if (_position >= _text.Length)
            {
                throw Error("expression expected");
            }
            var c = _text[_position];
            if (c == '\'' || c == '"')
            {
                var end = _text.IndexOf(c, _position + 1);
                if (end < 0)
                {
                    throw Error("unterminated string");
                }
                var value = _text.Substring(_position + 1, end - _position - 1);
                _position = end + 1;
                return new Node { IsLiteral = true, Value = value };
            }
            if (char.IsDigit(c))
            {
                var start = _position;
                while (_position < _text.Length && (char.IsDigit(_text[_position]) || _text[_position] == '.'))
                {
                    _position++;
                }
                var number = _text.Substring(start, _position - start);
                object value = number.IndexOf('.') >= 0
                    ? (object)double.Parse(number, CultureInfo.InvariantCulture)
                    : int.Parse(number, CultureInfo.InvariantCulture);
                return new Node { IsLiteral = true, Value = value };
            }
            return new Node { Name = ParseName() };
        }

        private string ParseName()
        {
            SkipSpace();
            var start = _position;
            while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '_'))
            {
                _position++;
            }
            if (_position == start || char.IsDigit(_text[start]))
            {
                throw Error("name expected");
            }
            return _text.Substring(start, _position - start);
        }

        // (a, b, ...) after a member, or null when the member is not called.
        private List<Node> ParseArguments()
        {
            SkipSpace();
            if (_position >= _text.Length || _text[_position] != '(')
            {
                return null;
            }
            _position++;
            var arguments = new List<Node>();
            SkipSpace();
            if (_position < _text.Length && _text[_position] == ')')
            {
                _position++;
                return arguments;
            }
            while (true)
            {
                arguments.Add(ParseChain());
                if (_position < _text.Length && _text[_position] == ',')
                {
                    _position++;
                    continue;
                }
                if (_position < _text.Length && _text[_position] == ')')
                {
                    _position++;
                    return arguments;
                }
                throw Error("',' or ')' expected");
            }
        }

        private void SkipSpace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
            {
                _position++;
            }
        }

        private Exception Error(string message)
        {
            return new FormatException(message + " at " + _position + " in \"" + _text + "\"");
        }

        private Func<object> Compile(Node node)
        {
            if (node.IsLiteral)
            {
                var value = node.Value;
                return () => value;
            }
            if (node.Target == null)
            {
                object registered;
                if (!_names.TryGetValue(node.Name, out registered))
                {
                    throw new InvalidOperationException("Unknown name '" + node.Name + "'");
                }
                return () => registered;
            }
            var target = Compile(node.Target);
            var name = node.Name;
            var arguments = node.Arguments == null ? null : node.Arguments.Select(Compile).ToList();
            return () => Member(target(), name, arguments == null ? null : arguments.Select(a => a()).ToArray());
        }

        // A Type stands for its static members, anything else for its instance members.
        private static object Member(object target, string name, object[] arguments)
        {
            if (target == null)
            {
                throw new NullReferenceException("'" + name + "' on null");
            }
            var type = target as Type ?? target.GetType();
            var instance = target is Type ? null : target;
            var flags = BindingFlags.Public | (instance == null ? BindingFlags.Static : BindingFlags.Instance);
            if (arguments == null || arguments.Length == 0)
            {
                var property = type.GetProperty(name, flags, null, null, Type.EmptyTypes, null);
                if (property != null)
                {
                    return property.GetValue(instance);
                }
                var field = type.GetField(name, flags);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }
            var args = arguments ?? new object[0];
            MethodInfo best = null;
            object[] bestArgs = null;
            var bestScore = -1;
            foreach (var method in type.GetMethods(flags).Where(m => m.Name == name && m.GetParameters().Length == args.Length))
            {
                var parameters = method.GetParameters();
                var converted = new object[args.Length];
                var score = 0;
                for (var i = 0; i < args.Length && score >= 0; i++)
                {
                    var parameterType = parameters[i].ParameterType;
                    if (args[i] == null ? !parameterType.IsValueType : parameterType.IsInstanceOfType(args[i]))
                    {
                        converted[i] = args[i];
                        score += args[i] != null && args[i].GetType() == parameterType ? 2 : 1;
                    }
                    else
                    {
                        try
                        {
                            converted[i] = Convert.ChangeType(args[i], parameterType, CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                            score = -1;
                        }
                    }
                }
                if (score > bestScore)
                {
                    best = method;
                    bestArgs = converted;
                    bestScore = score;
                }
            }
            if (best == null)
            {
                throw new MissingMemberException(type.Name, name);
            }
            return best.Invoke(instance, bestArgs);
        }
    }
}
