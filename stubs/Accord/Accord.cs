// Replacement of the Accord.NET members that MibeLix calls (Accord.NET is not served here), written
// from how MibeLix uses them and doing the real computation: codification of categorical columns,
// a C4.5 decision tree over discrete and continuous inputs, the zero-one loss, ordinary least squares
// for multiple linear regression, and DataTable/DataColumn to array conversions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Accord.MachineLearning.DecisionTrees.Rules;
using Accord.Statistics.Filters;

namespace Accord
{
    public class DoubleRange
    {
        public double Min { get; set; }
        public double Max { get; set; }

        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }
    }
}

namespace Accord.Math
{
    public static class Matrix
    {
        /// <summary>
        /// One column as an array.
        /// </summary>
        public static T[] ToArray<T>(this DataTable table, string columnName)
        {
            return table.Columns[columnName].ToArray<T>();
        }

        /// <summary>
        /// The given columns (all when none is given) as an array of rows.
        /// </summary>
        public static T[][] ToArray<T>(this DataTable table, params string[] columnNames)
        {
            var columns = columnNames.Length == 0 ? table.Columns.Cast<DataColumn>().ToArray() : columnNames.Select(c => table.Columns[c]).ToArray();
            return table.Rows.Cast<DataRow>().Select(r => columns.Select(c => (T)Convert.ChangeType(r[c], typeof(T))).ToArray()).ToArray();
        }

        public static T[] ToArray<T>(this DataColumn column)
        {
            return column.Table.Rows.Cast<DataRow>().Select(r => (T)Convert.ChangeType(r[column], typeof(T))).ToArray();
        }
    }
}

namespace Accord.Math.Optimization.Losses
{
    /// <summary>
    /// Number (or, with Mean, share) of decisions that differ from the expected ones.
    /// </summary>
    public class ZeroOneLoss
    {
        readonly int[] expected;

        public bool Mean { get; set; }

        public ZeroOneLoss(int[] expected)
        {
            this.expected = expected;
        }

        public double Loss(int[] actual)
        {
            double wrong = expected.Where((e, i) => e != actual[i]).Count();
            return Mean ? wrong / expected.Length : wrong;
        }
    }
}

namespace Accord.Statistics.Filters
{
    /// <summary>
    /// Codes of one categorical column: Values[code] is the text of the code.
    /// </summary>
    public class CodificationColumn
    {
        public string ColumnName { get; set; }
        public Dictionary<string, int> Mapping { get; } = new Dictionary<string, int>();

        public string[] Values
        {
            get { return Mapping.OrderBy(o => o.Value).Select(o => o.Key).ToArray(); }
        }
    }

    public class CodificationColumnCollection : List<CodificationColumn>
    {
        public CodificationColumn this[string columnName]
        {
            get { return this.First(o => o.ColumnName == columnName); }
        }
    }

    /// <summary>
    /// Turns the text columns of a table into integer codes (0, 1, ... in order of appearance).
    /// </summary>
    public class Codification
    {
        public CodificationColumnCollection Columns { get; } = new CodificationColumnCollection();

        public Codification(DataTable table)
        {
            foreach (DataColumn c in table.Columns)
            {
                if (c.DataType != typeof(string))
                    continue;
                var column = new CodificationColumn { ColumnName = c.ColumnName };
                foreach (DataRow r in table.Rows)
                {
                    string v = Convert.ToString(r[c]);
                    if (!column.Mapping.ContainsKey(v))
                        column.Mapping[v] = column.Mapping.Count;
                }
                Columns.Add(column);
            }
        }

        /// <summary>
        /// A copy of the table with the coded columns as integers (-1 for an unknown text).
        /// </summary>
        public DataTable Apply(DataTable table)
        {
            var result = new DataTable(table.TableName);
            foreach (DataColumn c in table.Columns)
                result.Columns.Add(c.ColumnName, Columns.Any(o => o.ColumnName == c.ColumnName) ? typeof(int) : c.DataType);
            foreach (DataRow r in table.Rows)
            {
                var row = result.NewRow();
                foreach (DataColumn c in table.Columns)
                {
                    var column = Columns.FirstOrDefault(o => o.ColumnName == c.ColumnName);
                    int code;
                    row[c.ColumnName] = column == null ? r[c] : column.Mapping.TryGetValue(Convert.ToString(r[c]), out code) ? code : -1;
                }
                result.Rows.Add(row);
            }
            return result;
        }

        public string Translate(string columnName, int code)
        {
            return Columns[columnName].Values[code];
        }
    }
}

namespace Accord.MachineLearning.DecisionTrees
{
    public enum DecisionVariableKind { Discrete, Continuous }

    public class DecisionVariable
    {
        public string Name { get; set; }
        public DecisionVariableKind Nature { get; set; }
        public DoubleRange Range { get; set; }

        public DecisionVariable(string name, DecisionVariableKind nature)
        {
            Name = name;
            Nature = nature;
            Range = new DoubleRange(0, 0);
        }

        /// <summary>
        /// Discrete variables for coded columns, ranging over their codes.
        /// </summary>
        public static DecisionVariable[] FromCodebook(Codification codebook, params string[] columns)
        {
            return columns.Select(c => new DecisionVariable(c, DecisionVariableKind.Discrete) { Range = new DoubleRange(0, codebook.Columns[c].Mapping.Count - 1) }).ToArray();
        }
    }

    /// <summary>
    /// A node: a leaf with its Output, or a split on Attribute (continuous: value &lt;= Threshold goes to
    /// Branches[0], else to Branches[1]; discrete: Branches by value).
    /// </summary>
    public class DecisionNode
    {
        public int? Output { get; set; }
        public int Majority { get; set; }
        public int Attribute { get; set; } = -1;
        public double Threshold { get; set; }
        public Dictionary<double, DecisionNode> Branches { get; } = new Dictionary<double, DecisionNode>();
    }

    public class DecisionTree
    {
        public IList<DecisionVariable> Attributes { get; private set; }
        public int NumberOfClasses { get; private set; }
        public DecisionNode Root { get; set; }

        public DecisionTree(IList<DecisionVariable> inputs, int classes)
        {
            Attributes = inputs;
            NumberOfClasses = classes;
        }

        public int Decide(double[] input)
        {
            var node = Root;
            while (node.Output == null)
            {
                DecisionNode next;
                double key = Attributes[node.Attribute].Nature == DecisionVariableKind.Continuous ? (input[node.Attribute] <= node.Threshold ? 0 : 1) : input[node.Attribute];
                if (!node.Branches.TryGetValue(key, out next))
                    return node.Majority;
                node = next;
            }
            return node.Output.Value;
        }

        public int[] Decide(double[][] inputs)
        {
            return inputs.Select(Decide).ToArray();
        }

        /// <summary>
        /// One rule per leaf: the conditions on the path to it.
        /// </summary>
        public DecisionSet ToRules()
        {
            var set = new DecisionSet();
            Walk(Root, new List<string>(), set);
            return set;
        }

        void Walk(DecisionNode node, List<string> path, DecisionSet set)
        {
            if (node.Output != null)
            {
                set.Add(node.Output.Value + " =: " + (path.Count == 0 ? "true" : string.Join(" && ", path)));
                return;
            }
            var a = Attributes[node.Attribute];
            foreach (var b in node.Branches)
            {
                string test = a.Nature == DecisionVariableKind.Continuous ? a.Name + (b.Key == 0 ? " <= " : " > ") + node.Threshold : a.Name + " == " + b.Key;
                Walk(b.Value, path.Concat(new[] { test }).ToList(), set);
            }
        }
    }
}

namespace Accord.MachineLearning.DecisionTrees.Rules
{
    public class DecisionSet : List<string>
    {
        public override string ToString()
        {
            return string.Join(Environment.NewLine, this);
        }
    }
}

namespace Accord.MachineLearning.DecisionTrees.Learning
{
    /// <summary>
    /// C4.5: splits on the attribute with the best gain ratio; a discrete attribute splits by value
    /// once on a path, a continuous one on the best threshold between its sorted values.
    /// </summary>
    public class C45Learning
    {
        readonly DecisionTree tree;

        public C45Learning(DecisionTree tree)
        {
            this.tree = tree;
        }

        public DecisionTree Learn(double[][] x, int[] y)
        {
            tree.Root = Build(Enumerable.Range(0, x.Length).ToList(), x, y, new HashSet<int>());
            return tree;
        }

        double Entropy(IEnumerable<int> rows, int[] y)
        {
            var list = rows.ToList();
            return -list.GroupBy(i => y[i]).Sum(g => { double p = (double)g.Count() / list.Count; return p * System.Math.Log(p, 2); });
        }

        DecisionNode Build(List<int> rows, double[][] x, int[] y, HashSet<int> used)
        {
            var node = new DecisionNode { Majority = rows.GroupBy(i => y[i]).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key };
            if (rows.Select(i => y[i]).Distinct().Count() == 1)
            {
                node.Output = node.Majority;
                return node;
            }
            double baseEntropy = Entropy(rows, y), best = 0;
            List<KeyValuePair<double, List<int>>> bestParts = null;
            for (int a = 0; a < tree.Attributes.Count; a++)
            {
                bool continuous = tree.Attributes[a].Nature == DecisionVariableKind.Continuous;
                if (!continuous && used.Contains(a))
                    continue;
                var candidates = new List<Tuple<double, List<KeyValuePair<double, List<int>>>>>();
                if (continuous)
                {
                    var values = rows.Select(i => x[i][a]).Distinct().OrderBy(v => v).ToList();
                    for (int k = 0; k + 1 < values.Count; k++)
                    {
                        double t = (values[k] + values[k + 1]) / 2;
                        candidates.Add(Tuple.Create(t, new List<KeyValuePair<double, List<int>>>
                        {
                            new KeyValuePair<double, List<int>>(0, rows.Where(i => x[i][a] <= t).ToList()),
                            new KeyValuePair<double, List<int>>(1, rows.Where(i => x[i][a] > t).ToList()),
                        }));
                    }
                }
                else
                    candidates.Add(Tuple.Create(0d, rows.GroupBy(i => x[i][a]).Select(g => new KeyValuePair<double, List<int>>(g.Key, g.ToList())).ToList()));
                foreach (var c in candidates.Where(c => c.Item2.Count > 1))
                {
                    double gain = baseEntropy - c.Item2.Sum(p => (double)p.Value.Count / rows.Count * Entropy(p.Value, y));
                    double split = -c.Item2.Sum(p => { double q = (double)p.Value.Count / rows.Count; return q * System.Math.Log(q, 2); });
                    double ratio = gain / split;
                    if (gain > 1e-12 && ratio > best)
                    {
                        best = ratio;
                        bestParts = c.Item2;
                        node.Attribute = a;
                        node.Threshold = c.Item1;
                    }
                }
            }
            if (bestParts == null)
            {
                node.Output = node.Majority;
                return node;
            }
            var usedBelow = new HashSet<int>(used);
            if (tree.Attributes[node.Attribute].Nature == DecisionVariableKind.Discrete)
                usedBelow.Add(node.Attribute);
            foreach (var p in bestParts)
                node.Branches[p.Key] = Build(p.Value, x, y, usedBelow);
            return node;
        }
    }
}

namespace Accord.Statistics.Models.Regression.Linear
{
    /// <summary>
    /// y = Weights · x + Intercept
    /// </summary>
    public class MultipleLinearRegression
    {
        public double[] Weights { get; set; }
        public double Intercept { get; set; }

        public double Transform(double[] input)
        {
            return Intercept + Weights.Select((w, i) => w * input[i]).Sum();
        }
    }

    /// <summary>
    /// Least squares through the normal equations (Gaussian elimination with partial pivoting); a
    /// column that depends on the others gets the weight 0.
    /// </summary>
    public class OrdinaryLeastSquares
    {
        /// <summary>
        /// Left unset, this is false, so no intercept is fitted; Accord.NET's OrdinaryLeastSquares
        /// defaults UseIntercept to true.
        /// </summary>
        public bool UseIntercept { get; set; }

        public MultipleLinearRegression Learn(double[][] x, double[] y)
        {
            int n = x[0].Length + (UseIntercept ? 1 : 0);
            Func<int, int, double> at = (row, col) => col < x[row].Length ? x[row][col] : 1;
            var a = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    a[i, j] = Enumerable.Range(0, x.Length).Sum(r => at(r, i) * at(r, j));
                a[i, n] = Enumerable.Range(0, x.Length).Sum(r => at(r, i) * y[r]);
            }
            var pivotOf = new int[n];
            for (int i = 0; i < n; i++)
                pivotOf[i] = -1;
            int row0 = 0;
            for (int col = 0; col < n && row0 < n; col++)
            {
                int p = Enumerable.Range(row0, n - row0).OrderByDescending(r => System.Math.Abs(a[r, col])).First();
                if (System.Math.Abs(a[p, col]) < 1e-9)
                    continue;
                for (int j = 0; j <= n; j++)
                {
                    double t = a[row0, j]; a[row0, j] = a[p, j]; a[p, j] = t;
                }
                for (int r = 0; r < n; r++)
                {
                    if (r == row0)
                        continue;
                    double f = a[r, col] / a[row0, col];
                    for (int j = col; j <= n; j++)
                        a[r, j] -= f * a[row0, j];
                }
                pivotOf[col] = row0++;
            }
            var w = Enumerable.Range(0, n).Select(c => pivotOf[c] < 0 ? 0 : a[pivotOf[c], n] / a[pivotOf[c], c]).ToArray();
            return new MultipleLinearRegression { Weights = w.Take(x[0].Length).ToArray(), Intercept = UseIntercept ? w[n - 1] : 0 };
        }
    }
}
