/*
 * Checks how optional steps are added to and removed from a process, and how step and template
 * rules are listed. The tests compare wfUtils results with wfProcess mappings: MapStep and
 * MapStepGroup turn the template numbers seen in GetStepsToAdd into the ids of the process's own
 * steps and groups.
 */
using System;
using System.Data;
using System.Linq;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.workflow.workflowbase.tests
{
    public class OptionalStepTests
    {
        private readonly DBLib db = Db.Open();

        private string[] ToAdd(long idProcess)
        {
            // Reads the first three columns by position from the first table, so a change in their
            // order changes the strings compared below.
            DataRowCollection rows = wfUtils.GetStepsToAdd(db, idProcess).Tables[0].Rows;
            string[] listed = new string[rows.Count];
            for (int i = 0; i < rows.Count; i++) listed[i] = rows[i][0] + " " + rows[i][1] + " " + rows[i][2];
            return listed;
        }

        [Fact]
        public void AddStepAppendsAnOptionalStepThatGetStepsToAddListed()
        {
            long idProcess = Db.StartProcess(db, 7);
            // Right after the start, GetStepsToAdd offers only ARCHIVE, listed by the numbers that
            // MapStep and MapStepGroup take below.
            Assert.Equal(new[] { "123 112 Archivace" }, ToAdd(idProcess));

            RuleDescription[] rules = { new RuleDescription { IdStepRuleTemplate = 153, ruleDesc = "Keep forever" } };
            wfUtils.AddStep(db, idProcess, new[] { "ARCHIVE" }, rules, 7);

            wfProcess process = new wfProcess(db, idProcess);
            wfStep archive = new wfStep(db, process.MapStep(123));
            Assert.Equal("INSERT Archivace", archive.StateCode + " " + archive.Name);
            Assert.Equal(process.MapStepGroup(112), archive.IdStepGroup);
            Assert.Equal(archive.ID, wfStep.GetNextStepId(db, process.MapStep(122), true));
            DataRow added = Db.Rows(db, @"SELECT (SELECT MAX(DAYS) FROM STEPINTERVAL WHERE IDSTEP = @ID) DAYS,
                (SELECT MAX(RULEDESC) FROM STEPRULE WHERE ID0 = @ID) RULEDESC FROM dual", archive.ID)[0];
            // The interval and the rule given for template 153 are both present on the added step,
            // and once it is added ARCHIVE drops out of the list.
            Assert.Equal("10 Keep forever", added["DAYS"] + " " + added["RULEDESC"]);
            Assert.Empty(ToAdd(idProcess));
        }

        [Fact]
        public void RemoveStepCancelsAStepInInsertAndJoinsItsNeighbours()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfProcess process = new wfProcess(db, idProcess);
            long idSubmit = process.MapStep(120), idReview = process.MapStep(121), idApprove = process.MapStep(122);
            wfUtils.RemoveStep(db, idProcess, new[] { "REVIEW" }, 7);

            Assert.Equal("CANCELED", new wfStep(db, idReview).StateCode);
            // With REVIEW gone, SUBMIT links straight to APPROVE, and no sequence row valid now
            // still touches REVIEW.
            Assert.Equal(idApprove, wfStep.GetNextStepId(db, idSubmit, false));
            Assert.Empty(Db.Rows(db, "SELECT * FROM STEPSEQUENCE WHERE (IDSTEPBEFORE = @ID OR IDSTEPAFTER = @ID) AND @NOW BETWEEN VALIDFROM AND VALIDTO", idReview));
            Assert.Equal(new[] { "121 110 Kontrola", "123 112 Archivace" }, ToAdd(idProcess));

            wfUtils.AddStep(db, idProcess, new[] { "REVIEW" }, new RuleDescription[0], 7);
            // MapStep(121) now resolves to the re-added step, read through a fresh wfProcess.
            wfStep review = new wfStep(db, new wfProcess(db, idProcess).MapStep(121));
            Assert.Equal(new wfStep(db, idSubmit).IdStepGroup, review.IdStepGroup);
            // Re-adding does not restore REVIEW's old place: it is appended after APPROVE, in
            // SUBMIT's step group.
            Assert.Equal(review.ID, wfStep.GetNextStepId(db, idApprove, true));
        }

        [Fact]
        public void StepsAreRemovedAndAddedBeforeAnyStepIsOpened()
        {
            long idProcess = wfUtils.CreateProcess(db, "APPROVAL", new RuleDescription[0], 7);
            wfProcess process = new wfProcess(db, idProcess);
            wfUtils.RemoveStep(db, idProcess, new[] { "SUBMIT" }, 7);
            // With no step acted on yet, removing SUBMIT leaves REVIEW as the first step.
            Assert.Equal(process.MapStep(121), wfProcess.GetFirstStepId(db, idProcess));

            wfUtils.AddStep(db, idProcess, new[] { "ARCHIVE" }, new RuleDescription[0], 7);
            DataRowCollection steps = wfUtils.GetSteps(db, idProcess, false)[0].Tables[0].Rows;
            // The listing shows only live steps, in chain order; the canceled SUBMIT is not in it.
            Assert.Equal("REVIEW APPROVE ARCHIVE", string.Join(" ", Array.ConvertAll(steps.Cast<DataRow>().ToArray(), r => r["STEPTEMPLATECODE"])));
        }

        [Fact]
        public void AStepThatCannotBeAddedOrRemovedLeavesNoTransactionOpen()
        {
            long idProcess = Db.StartProcess(db, 7);
            // NOSUCH matches no template and ARCHIVE is not yet in the process, so both calls
            // throw; after each one, the connection must have no open transaction.
            Assert.ThrowsAny<Exception>(() => wfProcess.AddStepToProcess(db, idProcess, "NOSUCH", new RuleDescription[0], 7));
            Assert.False(db.IsTransactionOpen);
            Assert.ThrowsAny<Exception>(() => wfProcess.RemoveStep(db, idProcess, "ARCHIVE", 7));
            Assert.False(db.IsTransactionOpen);
        }

        [Fact]
        public void AnAddedRuleIsDescribedWithTheStepsRules()
        {
            long idProcess = Db.StartProcess(db, 7);
            long idSubmit = wfProcess.GetFirstStepId(db, idProcess);
            wfUtils.AddStepRule(db, idSubmit, "Call the applicant", 7);

            // Two rules come back for SUBMIT: the one from template 150 and the manual one just
            // added.
            RuleDescription[] rules = wfUtils.GetStepRuleDescriptions(db, new long[] { idSubmit });
            Assert.Equal(2, rules.Length);
            Assert.Contains("<IDSTEP>" + idSubmit + "</IDSTEP>", wfUtils.LocateRule(rules, 150));
            Assert.Contains("<RULEDESC>Attach the request</RULEDESC>", wfUtils.LocateRule(rules, 150));
            // The manually added rule has no template, so it is found with long.MinValue.
            string added = wfUtils.LocateRule(rules, long.MinValue);
            Assert.Contains("<RULEDESC>Call the applicant</RULEDESC>", added);
            Assert.Contains("<MANUALLYEDITED>N</MANUALLYEDITED>", added);
            // A template id with no rule yields an empty string, and an empty id array yields an
            // empty result.
            Assert.Equal(string.Empty, wfUtils.LocateRule(rules, 151));
            Assert.Empty(wfUtils.GetStepRuleDescriptions(db, new long[0]));
        }

        [Fact]
        public void TemplateRulesAreThoseOfTheGeneratedOrTheNamedTemplate()
        {
            DataRowCollection process = wfUtils.GetProcesTemplateRules(db, "APPROVAL").Tables[0].Rows;
            string[] listed = new string[process.Count];
            for (int i = 0; i < process.Count; i++) listed[i] = process[i]["IDSTEPTEMPLATE"] + " " + process[i]["RULEDESC"];
            Array.Sort(listed);
            // The three rules belong to the templates of SUBMIT, REVIEW and APPROVE (120 to 122);
            // ARCHIVE's template 123 is not in this list, yet asking by its code below still
            // yields its single rule 153.
            Assert.Equal(new[] { "120 Attach the request", "121 Check the budget", "122 Two signatures" }, listed);

            DataRow archive = Assert.Single(wfUtils.GetStepTemplateRules(db, "ARCHIVE").Tables[0].Select());
            Assert.Equal("153 123 Keep for ten years", archive["IDSTEPRULETEMPLATE"] + " " + archive["IDSTEPTEMPLATE"] + " " + archive["RULEDESC"]);
        }
    }
}
