using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Entities;

namespace VALRELIO.Services
{
    /// <summary>
    /// Pure code-completion of online registration codes for students, context-free and
    /// unit-testable: fills only missing codes, keeps the local set unique case-insensitively,
    /// and reports the students that were newly changed so only they are persisted (never more).
    /// </summary>
    public static class StudentOnlineCodeAssigner
    {
        public static IReadOnlyList<Student> AssignMissingCodes(
            IEnumerable<Student> students,
            Func<Func<string, bool>, string> generateUniqueCode)
        {
            ArgumentNullException.ThrowIfNull(students);
            ArgumentNullException.ThrowIfNull(generateUniqueCode);

            IList<Student> list = students as IList<Student> ?? students.ToList();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Student student in list)
            {
                if (!string.IsNullOrWhiteSpace(student.OnlineRegistrationCode))
                {
                    used.Add(Normalize(student.OnlineRegistrationCode));
                }
            }

            var changed = new List<Student>();
            foreach (Student student in list)
            {
                if (string.IsNullOrWhiteSpace(student.OnlineRegistrationCode))
                {
                    string code = generateUniqueCode(used.Contains);
                    used.Add(Normalize(code));  // avoid duplicate codes within the batch
                    student.OnlineRegistrationCode = code;
                    changed.Add(student);
                }
            }

            return changed;
        }

        /// <summary>
        /// Copies code/date from incoming students onto their identically-Id tracked counterparts,
        /// performing NO database work.
        /// </summary>
        /// <returns>The number of students updated.</returns>
        public static int ApplyOnlineRegistrationFields(
            IEnumerable<Student> trackedStudents, IEnumerable<Student> incomingStudents)
        {
            ArgumentNullException.ThrowIfNull(trackedStudents);
            ArgumentNullException.ThrowIfNull(incomingStudents);

            var byId = trackedStudents.Where(s => s.Id > 0).ToDictionary(s => s.Id);
            int updated = 0;
            foreach (Student incoming in incomingStudents)
            {
                if (incoming != null && incoming.Id > 0 && byId.TryGetValue(incoming.Id, out Student? tracked))
                {
                    tracked.OnlineRegistrationCode = incoming.OnlineRegistrationCode;
                    tracked.OnlineRegistrationUploadedAt = incoming.OnlineRegistrationUploadedAt;
                    updated++;
                }
            }

            return updated;
        }

        private static string Normalize(string code)
            => string.IsNullOrWhiteSpace(code) ? string.Empty : code.Replace(" ", "").ToUpperInvariant();
    }
}
