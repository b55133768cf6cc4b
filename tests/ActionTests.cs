/*
 * Exercises step actions through wfUtils, wfStep and wfStepAction. Each test takes a process id
 * from Db.StartProcess(db, 7), drives steps by template code such as SUBMIT, REVIEW and APPROVE,
 * and then checks step states, owners, the successor chain and the newest recorded action. The
 * helpers turn template codes into wfStep objects, format a step's newest action, and wrap
 * wfUtils.ActStep.
 */
using System;
using System.Data;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.workflow.workflowbase.tests
{
    public class ActionTests
    {
        private readonly DBLib db = Db.Open();

        private wfStep Step(long idProcess, string codeStepTemplate)
        {
            // MAX picks the highest IDSTEP among the process's steps of that template, so after
            // BACK the helper returns the new copy rather than the canceled original, which the
            // BACK tests rely on.
            DataRowCollection rows = Db.Rows(db, @"SELECT MAX(S.IDSTEP) IDSTEP FROM STEP S JOIN STEPTEMPLATE T ON (S.IDSTEPTEMPLATE = T.IDSTEPTEMPLATE)
                WHERE S.IDPROCESS = @ID AND T.CODE = '" + codeStepTemplate + "'", idProcess);
            // With no matching step MAX yields NULL, and Convert.ToInt64 of DBNull throws
            // InvalidCastException.
            return new wfStep(db, Convert.ToInt64(rows[0]["IDSTEP"]));
        }

        private string LastAction(long idStep)
        {
            // An aggregate without GROUP BY always returns one row, so rows[0] exists even when
            // the step has no actions.
            DataRowCollection rows = Db.Rows(db, "SELECT MAX(IDSTEPACTION) IDSTEPACTION FROM STEPACTION WHERE IDSTEP = @ID", idStep);
            wfStepAction action = new wfStepAction(db, Convert.ToInt64(rows[0]["IDSTEPACTION"]));
            // Joins code, name and user id with single spaces, which is the format the expected
            // strings below use.
            return action.CodeActType + " " + action.NameActType + " " + action.IdUser;
        }

        private StepActionResult Act(long idProcess, string codeStepTemplate, string codeActType, long idUser, params long[] owners)
        {
            // Owners become the IdStepOwners attribute, which is empty when none are given. The
            // trailing false is passed unchanged on every helper call.
            return wfUtils.ActStep(db, idProcess, codeStepTemplate, codeActType,
                Db.Attributes(wfActionAttributeType.IdStepOwners, owners), idUser, false);
        }

        [Fact]
        public void OpenAddsTheOwners()
        {
            long idProcess = Db.StartProcess(db, 7);
            // User 7 opens SUBMIT naming 8 and 9 as owners; the expected set {7, 8, 9} shows that
            // 7 keeps ownership alongside the added users, and the owners are sorted because their
            // order is not asserted.
            Assert.Equal(StepActionResult.ACTION_OK, Act(idProcess, "SUBMIT", "OPEN", 7, 8, 9));
            wfStep submit = Step(idProcess, "SUBMIT");
            Assert.Equal("INPROCESS", submit.StateCode);
            Assert.Equal(new long[] { 7, 8, 9 }, Sorted(wfStep.getStepOwners(db, idProcess, "SUBMIT")));
            Assert.Equal("OPEN Otevřít 7", LastAction(submit.ID));
        }

        [Fact]
        public void CloseMakesTheUserTheOwnerAndClosesTheStep()
        {
            long idProcess = Db.StartProcess(db, 7);
            // User 9 closes SUBMIT with no owners passed, and the step's single owner becomes 9.
            Assert.Equal(StepActionResult.ACTION_OK, Act(idProcess, "SUBMIT", "CLOSE", 9));
            wfStep submit = Step(idProcess, "SUBMIT");
            Assert.Equal("CLOSED", submit.StateCode);
            Assert.Equal(9, wfStep.getStepOwner(db, submit.ID));
            Assert.Equal("CLOSE Uzavřít 9", LastAction(submit.ID));
            Assert.Equal(long.MinValue, wfUtils.GetActiveStep(db, idProcess));
        }

        [Fact]
        public void NextClosesTheStepAndOpensItsSuccessor()
        {
            long idProcess = Db.StartProcess(db, 7);
            // Owners 10 and 11 go to REVIEW, not to SUBMIT, and user 7 is not among them.
            Assert.Equal(StepActionResult.ACTION_OK, Act(idProcess, "SUBMIT", "NEXT", 7, 10, 11));
            wfStep submit = Step(idProcess, "SUBMIT"), review = Step(idProcess, "REVIEW");
            Assert.Equal("CLOSED", submit.StateCode);
            Assert.Equal("INPROCESS", review.StateCode);
            Assert.Equal(new long[] { 10, 11 }, Sorted(wfStep.getStepOwners(db, idProcess, "REVIEW")));
            Assert.Equal(new long[] { review.ID }, wfUtils.GetActiveSteps(db, new long[] { idProcess }));
            Assert.Equal(review.ID, submit.GetNextStepId(true, "REVIEW"));
            // Asking for a successor with template APPROVE gives long.MinValue, since SUBMIT's
            // only successor is REVIEW.
            Assert.Equal(long.MinValue, submit.GetNextStepId(true, "APPROVE"));
            Assert.Equal(submit.ID, review.GetPreviousStepId(true));
            Assert.Equal("NEXT Další 7", LastAction(submit.ID));
            Assert.Equal("OPEN Otevřít 7", LastAction(review.ID));
        }

        [Fact]
        public void NextAtTheEndOfTheChainChangesNothing()
        {
            long idProcess = Db.StartProcess(db, 7);
            // The results of these two set-up calls are not checked; they hand REVIEW and then
            // APPROVE to user 7 alone.
            Act(idProcess, "SUBMIT", "NEXT", 7, 7);
            Act(idProcess, "REVIEW", "NEXT", 7, 7);
            // APPROVE has no successor, so NEXT returns UNABLE_FIND_NEXT_STEP, and the next lines
            // show that neither the state nor the owners moved to 8.
            Assert.Equal(StepActionResult.UNABLE_FIND_NEXT_STEP, Act(idProcess, "APPROVE", "NEXT", 7, 8));
            Assert.Equal("INPROCESS", Step(idProcess, "APPROVE").StateCode);
            Assert.Equal(new long[] { 7 }, wfStep.getStepOwners(db, idProcess, "APPROVE"));
        }

        [Fact]
        public void BackCancelsTheStepsAfterTheTargetAndCopiesThem()
        {
            long idProcess = Db.StartProcess(db, 7);
            Act(idProcess, "SUBMIT", "NEXT", 7, 7);
            Act(idProcess, "REVIEW", "NEXT", 7, 8);
            wfStep review = Step(idProcess, "REVIEW"), approve = Step(idProcess, "APPROVE");
            // The rule is keyed by template id 152, and its text later appears on the copied
            // APPROVE.
            RuleDescription[] rules = { new RuleDescription { IdStepRuleTemplate = 152, ruleDesc = "Three signatures" } };
            // BACK is given three attributes: the new owners, the template code to return to and
            // the rule descriptions; user 8 acts because the previous call made 8 the owner of
            // APPROVE.
            Assert.Equal(StepActionResult.ACTION_OK, wfUtils.ActStep(db, idProcess, "APPROVE", "BACK",
                Db.Attributes(wfActionAttributeType.IdStepOwners, new long[] { 12 },
                    wfActionAttributeType.CodeStepTemplateReturnTo, "REVIEW",
                    wfActionAttributeType.RuleDescriptions, rules), 8, false));

            // The original REVIEW and APPROVE, reloaded by id, are both canceled, while SUBMIT
            // before the target stays CLOSED.
            Assert.Equal("CANCELED", new wfStep(db, review.ID).StateCode);
            Assert.Equal("CANCELED", new wfStep(db, approve.ID).StateCode);
            Assert.Equal("BACK Zpět 8", LastAction(approve.ID));
            wfStep submit = Step(idProcess, "SUBMIT"), newReview = Step(idProcess, "REVIEW"), newApprove = Step(idProcess, "APPROVE");
            Assert.Equal("CLOSED", submit.StateCode);
            Assert.Equal("INPROCESS", newReview.StateCode);
            Assert.Equal("INSERT", newApprove.StateCode);
            Assert.Equal(new long[] { 12 }, wfStep.getStepOwners(db, idProcess, "REVIEW"));
            // The copies replace the originals in the chain: SUBMIT now leads to the new REVIEW,
            // which leads to the new APPROVE, left in INSERT while only the target is in process.
            Assert.Equal(newReview.ID, submit.GetNextStepId(true));
            Assert.Equal(newApprove.ID, newReview.GetNextStepId(true));
            Assert.Equal(newReview.ID, wfUtils.GetActiveStep(db, idProcess));

            DataRowCollection copied = Db.Rows(db, @"SELECT (SELECT MAX(DAYS) FROM STEPINTERVAL WHERE IDSTEP = @ID) DAYS,
                (SELECT MAX(RULEDESC) FROM STEPRULE WHERE ID0 = @ID) RULEDESC FROM dual", newApprove.ID);
            // Selecting from dual returns both subqueries as one row; a missing interval or rule
            // leaves DBNull, which concatenates as an empty string, so the expected "2 Three
            // signatures" needs both values copied.
            Assert.Equal("2 Three signatures", copied[0]["DAYS"] + " " + copied[0]["RULEDESC"]);
        }

        [Fact]
        public void BackChainsTheCopiesPastAStepThatIsNotGenerated()
        {
            long idProcess = Db.StartProcess(db, 7);
            // Both calls run before any step is acted on, so they reshape the chain that BACK will
            // copy.
            wfUtils.RemoveStep(db, idProcess, new[] { "REVIEW" }, 7);
            wfUtils.AddStep(db, idProcess, new[] { "ARCHIVE", "REVIEW" }, new RuleDescription[0], 7);
            // Returning SUBMIT to itself makes SUBMIT the target, so the copies start at SUBMIT
            // itself.
            Assert.Equal(StepActionResult.ACTION_OK, wfUtils.ActStep(db, idProcess, "SUBMIT", "BACK",
                Db.Attributes(wfActionAttributeType.IdStepOwners, new long[] { 7 },
                    wfActionAttributeType.CodeStepTemplateReturnTo, "SUBMIT",
                    wfActionAttributeType.RuleDescriptions, new RuleDescription[0]), 7, false));

            // SUBMIT, APPROVE, ARCHIVE, REVIEW become SUBMIT, APPROVE, REVIEW: ARCHIVE is not generated.
            wfStep submit = Step(idProcess, "SUBMIT"), approve = Step(idProcess, "APPROVE"), review = Step(idProcess, "REVIEW");
            Assert.Equal("INPROCESS", submit.StateCode);
            Assert.Equal(approve.ID, submit.GetNextStepId(true));
            Assert.Equal(review.ID, approve.GetNextStepId(true));
            Assert.Equal("CANCELED", Step(idProcess, "ARCHIVE").StateCode);
        }

        [Fact]
        public void AStepThatIsNotInProcessCannotBeActed()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfStep review = Step(idProcess, "REVIEW");
            // REVIEW is still in INSERT right after the start, so all three actions are refused
            // with INVALID_STEP_STATE and the state stays INSERT.
            Assert.Equal(StepActionResult.INVALID_STEP_STATE, review.CloseStep(7, false));
            Assert.Equal(StepActionResult.INVALID_STEP_STATE, review.MoveOnNextStep(7, new long[] { 7 }, false));
            Assert.Equal(StepActionResult.INVALID_STEP_STATE, review.MoveBackOnSteps(7, new long[] { 7 }, "SUBMIT", false, new RuleDescription[0]));
            Assert.Equal("INSERT", Step(idProcess, "REVIEW").StateCode);
        }

        [Fact]
        public void AUserWhoIsNotTheOwnerCannotActTheStep()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfStep submit = Step(idProcess, "SUBMIT");
            // User 8 does not own SUBMIT, so each action returns USER_NOT_STEP_OWNER and the step
            // remains in process.
            Assert.Equal(StepActionResult.USER_NOT_STEP_OWNER, submit.CloseStep(8, false));
            Assert.Equal(StepActionResult.USER_NOT_STEP_OWNER, submit.MoveOnNextStep(8, new long[] { 8 }, false));
            Assert.Equal(StepActionResult.USER_NOT_STEP_OWNER, submit.MoveBackOnSteps(8, new long[] { 8 }, "SUBMIT", false, new RuleDescription[0]));
            Assert.Equal("INPROCESS", Step(idProcess, "SUBMIT").StateCode);
        }

        [Fact]
        public void AnUnknownActionIsRefused()
        {
            long idProcess = Db.StartProcess(db, 7);
            // Action codes are compared case-sensitively: lowercase "open" is unknown although
            // OPEN succeeds in the first test.
            Assert.Equal(StepActionResult.UNKNOWN_ACTION, Act(idProcess, "SUBMIT", "open", 7));
            Assert.Equal("INPROCESS", Step(idProcess, "SUBMIT").StateCode);
        }

        [Fact]
        public void OwnersAreAddedOnceAndSetAlone()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfStep submit = Step(idProcess, "SUBMIT");
            long idOwner = submit.AddStepOwner(8, 7);
            Assert.Equal(idOwner, submit.AddStepOwner(8, 7));
            Assert.True(submit.CanUserActStep(8));
            Assert.Equal(new long[] { 7, 8 }, Ids(submit.getStepOwners()));

            // Adding 8 a second time returned the existing owner id; SetStepOwner keeps that
            // record, returns its id and drops 7, who then can no longer act.
            Assert.Equal(idOwner, submit.SetStepOwner(8, 7));
            Assert.Equal(new long[] { 8 }, Ids(submit.getStepOwners()));
            Assert.False(submit.CanUserActStep(7));
            Assert.Equal(8, wfStep.getStepOwner(db, submit.ID));
        }

        private static long[] Ids(DataTable owners)
        {
            long[] ids = new long[owners.Rows.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = Convert.ToInt64(owners.Rows[i]["IDUSER"]);
            return Sorted(ids);
        }

        [Fact]
        public void GetActionsListsTheStepsActionsNamesAndGroups()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfStep review = Step(idProcess, "REVIEW");
            // Action names come back in the language asked for, here EN, and each action lists
            // groups 500 and 501.
            wfActionInfo[] actions = wfUtils.GetActions(db, review.ID, "EN");
            string[] listed = Array.ConvertAll(actions, a => a.ActionCode + " " + a.ActionName + " " + string.Join(",", a.IdUserGroupsAllowed));
            Array.Sort(listed);
            Assert.Equal(new[] { "BACK Back 500,501", "CLOSE Close 500,501", "NEXT Next 500,501", "OPEN Open 500,501" }, listed);
            Assert.Equal(new long[] { 500, 501 }, Sorted(wfStep.getAllowedUserGroupsToAct(db, review.ID)));
            Assert.Equal(new long[] { 501 }, wfStep.getAllowedUserGroupsToAct(db, "APPROVE"));
        }

        private static long[] Sorted(long[] ids)
        {
            // Array.Sort works in place, so the caller's array is reordered and the same array is
            // returned.
            Array.Sort(ids);
            return ids;
        }
    }
}
