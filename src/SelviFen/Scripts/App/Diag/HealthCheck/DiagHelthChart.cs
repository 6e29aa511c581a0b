using System.Collections.Generic;
using System.Linq;

namespace SelviFen.Scripts.App.Diag.HealthCheck
{
    /// <summary>
    /// What the diagnoses found, in the order they found it: problems and items for the operator
    /// to examine.
    /// </summary>
    public class DiagHelthChart
    {
        private readonly List<KeyValuePair<DiagHelthProblemType, string>> _problems = new List<KeyValuePair<DiagHelthProblemType, string>>();
        private readonly List<string> _examinationItems = new List<string>();

        public KeyValuePair<DiagHelthProblemType, string>[] Problems
        {
            get { lock (_problems) { return _problems.ToArray(); } }
        }

        public string[] ExaminationItems
        {
            get { lock (_problems) { return _examinationItems.ToArray(); } }
        }

        public void WriteProblem(DiagHelthProblemType type, string message)
        {
            lock (_problems)
            {
                _problems.Add(new KeyValuePair<DiagHelthProblemType, string>(type, message));
            }
        }

        public void AddExaminationItems(string message)
        {
            lock (_problems)
            {
                _examinationItems.Add(message);
            }
        }

        /// <summary>
        /// One line for each problem ("[type] message"), then each examination item.
        /// </summary>
        public string[] GetFindings()
        {
            return Problems.Select(p => "[" + p.Key + "] " + p.Value).Concat(ExaminationItems).ToArray();
        }
    }
}
