/*
 * Checks that creating a process from the APPROVAL template yields a coded, named process whose
 * three steps follow that template. Each step's group, name, deadline and rule text must match.
 * The steps must chain in template order, and opening the first step must move it to INPROCESS
 * under the given owner.
 */
using System;
using System.Data;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.workflow.workflowbase.tests
{
    public class ProcessTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own connection
        /// from Db.Open.
        /// </summary>
        private readonly DBLib db = Db.Open();

        [Fact]
        public void CreateProcessBuildsTheTemplatesStepsAndOpenStepOpensTheFirst()
        {
            // Rule template 151 belongs to the second step; the text given here replaces its
            // template text, as the expected row for template 121 shows.
            RuleDescription[] rules = { new RuleDescription { IdStepRuleTemplate = 151, ruleDesc = "Check the budget twice" } };
            long idProcess = wfUtils.CreateProcess(db, "APPROVAL", rules, 7);

            wfProcess process = new wfProcess(db, idProcess);
            DateTime now = DateTime.Now;
            // Month 3 pads to a space and 3. With the total length of 17 (3 + 4 + 1 + 2 + 1 + 6),
            // the counter is right-aligned in six characters.
            Assert.Matches("^AP/" + now.Year + "/" + now.Month.ToString().PadLeft(2) + "/ {0,5}[0-9]+$", process.Code);
            Assert.Equal(17, process.Code.Length);
            Assert.Equal(100, process.IdProcessTemplate);
            Assert.Equal("INSERT", process.StateCode);
            Assert.Equal("Schválení žádosti", process.Name);

            DataRowCollection steps = Db.Rows(db, @"SELECT S.IDSTEP, S.IDSTEPTEMPLATE, G.IDSTEPGROUPTEMPLATE,
                GetObjectName(S.IDSTEP, 'CZ', @NOW) NAME, GetObjectStateCode(S.IDSTEP, @NOW) STATECODE,
                (SELECT MAX(DAYS) FROM STEPINTERVAL I WHERE I.IDSTEP = S.IDSTEP) DAYS,
                (SELECT MAX(RULEDESC) FROM STEPRULE R WHERE R.ID0 = S.IDSTEP) RULEDESC
                FROM STEP S JOIN STEPGROUP G ON (S.IDSTEPGROUP = G.IDSTEPGROUP) WHERE S.IDPROCESS = @ID ORDER BY S.IDSTEPTEMPLATE", idProcess);
            Assert.Equal(3, steps.Count);
            string[] expected = { "120 110 Podání INSERT 5 Attach the request", "121 110 Kontrola INSERT 3 Check the budget twice",
                "122 111 Schválení INSERT 2 Two signatures" };
            for (int i = 0; i < 3; i++)
                Assert.Equal(expected[i], string.Join(" ", steps[i]["IDSTEPTEMPLATE"], steps[i]["IDSTEPGROUPTEMPLATE"],
                    steps[i]["NAME"], steps[i]["STATECODE"], steps[i]["DAYS"], steps[i]["RULEDESC"]));

            long idFirst = wfProcess.GetFirstStepId(db, idProcess);
            Assert.Equal(steps[0]["IDSTEP"], idFirst);
            // Walking forward from each step with true reaches the next step in template order.
            Assert.Equal(steps[1]["IDSTEP"], wfStep.GetNextStepId(db, idFirst, true));
            Assert.Equal(steps[2]["IDSTEP"], wfStep.GetNextStepId(db, (long)steps[1]["IDSTEP"], true));

            wfStep first = new wfStep(db, idFirst);
            Assert.Equal(StepActionResult.ACTION_OK, first.OpenStep(7, new long[] { 8 }, true));
            // Reloaded so the state and owner are read back from the database.
            first = new wfStep(db, idFirst);
            Assert.Equal("INPROCESS", first.StateCode);
            Assert.Equal(8, wfStep.getStepOwner(db, idFirst));
        }
    }
}
