using System.Collections.Generic;
using System.Linq;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the tests of a class in the order of their names.
    /// </summary>
    public class ByMethodName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
            => testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
    }
}
