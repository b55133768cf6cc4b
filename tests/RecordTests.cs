/*
 * Exercises the record classes against the database through their public operations. These include
 * step listings per process, loading by id, change-only saving with audit rows in JMS_LOG,
 * retrying a failed insert, mapping template ids to this process's instances, per-language names,
 * one current state per object, log writing and named counters. Most tests start a fresh process
 * with Db.StartProcess and then check results with direct SQL. The shared helpers turn rows into
 * space-joined strings so whole listings compare in one assertion.
 */
using System;
using System.Collections;
using System.Data;
using cz.belletix.db;
using Xunit;

namespace cz.belletix.workflow.workflowbase.tests
{
    public class RecordTests
    {
        private readonly DBLib db = Db.Open();

        /// <summary>
        /// Convert.ToString turns a DBNull column into an empty string, so a null column shows as a
        /// doubled space rather than throwing.
        /// </summary>
        private static string Row(DataRow row, params string[] columns)
        {
            return string.Join(" ", Array.ConvertAll(columns, c => Convert.ToString(row[c])));
        }

        /// <summary>
        /// One line per step from the first table, in the order the listing returns them.
        /// </summary>
        private string[] Listed(DataSet steps)
        {
            DataRowCollection rows = steps.Tables[0].Rows;
            string[] listed = new string[rows.Count];
            for (int i = 0; i < rows.Count; i++)
                listed[i] = Row(rows[i], "STEPTEMPLATECODE", "STEPGROUPTEMPLATECODE", "STEPNAME", "STEPGROUPNAME", "STATECODE", "STATENAME", "IDOWNER");
            return listed;
        }

        private long Logs(long id0, string operation)
        {
            // The object id goes in as a parameter and the operation code is spliced into the SQL
            // text; only literal codes from these tests are passed.
            return Convert.ToInt64(Db.Rows(db, "SELECT COUNT(*) N FROM JMS_LOG WHERE ID0 = @ID AND OPERATION = '" + operation + "'", id0)[0]["N"]);
        }

        [Fact]
        public void GetStepsListsEachProcesssStepsInChainOrder()
        {
            // The second process, started by author 9, is left untouched so its listing shows the
            // state right after start.
            long idProcess = Db.StartProcess(db, 7), idOther = Db.StartProcess(db, 9);
            wfUtils.ActStep(db, idProcess, "SUBMIT", "NEXT", Db.Attributes(wfActionAttributeType.IdStepOwners, new long[] { 8 }), 7, false);
            wfUtils.ActStep(db, idProcess, "REVIEW", "NEXT", Db.Attributes(wfActionAttributeType.IdStepOwners, new long[] { 8 }), 8, false);
            // BACK from APPROVE returns the process to REVIEW under owner 12, and APPROVE falls
            // back to INSERT.
            wfUtils.ActStep(db, idProcess, "APPROVE", "BACK", Db.Attributes(wfActionAttributeType.IdStepOwners, new long[] { 12 },
                wfActionAttributeType.CodeStepTemplateReturnTo, "REVIEW", wfActionAttributeType.RuleDescriptions, new RuleDescription[0]), 8, false);

            DataSet[] steps = wfUtils.GetSteps(db, new long[] { idProcess, idOther }, false);
            Assert.Equal(2, steps.Length);
            Assert.Equal(new[] {
                "SUBMIT PREPARE Podání Příprava CLOSED Uzavřen 7",
                "REVIEW PREPARE Kontrola Příprava INPROCESS Zpracovává se 12",
                "APPROVE DECIDE Schválení Rozhodnutí INSERT Zadán " + long.MinValue }, Listed(steps[0]));
            // With no canceled steps, the single-id overload with true lists the same steps as the
            // array overload with false.
            Assert.Equal(Listed(steps[0]), Listed(wfUtils.GetSteps(db, idProcess, true)[0]));
            Assert.Equal(new[] {
                "SUBMIT PREPARE Podání Příprava INPROCESS Zpracovává se 9",
                "REVIEW PREPARE Kontrola Příprava INSERT Zadán " + long.MinValue,
                "APPROVE DECIDE Schválení Rozhodnutí INSERT Zadán " + long.MinValue }, Listed(steps[1]));
        }

        [Fact]
        public void GetStepsListsACanceledStepOnlyWhenAsked()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfProcess process = new wfProcess(db, idProcess);
            // Cancels the step made from template 121, which is REVIEW.
            new wfStep(db, process.MapStep(121)).SetObjectState("CANCELED", 7);

            // With false the canceled step is dropped; the remaining steps keep their chain order.
            Assert.Equal(new[] { "SUBMIT", "APPROVE" }, Array.ConvertAll(Listed(wfUtils.GetSteps(db, idProcess, false)[0]), s => s.Split(' ')[0]));
            Assert.Equal(new[] { "SUBMIT", "REVIEW", "APPROVE" }, Array.ConvertAll(Listed(wfUtils.GetSteps(db, idProcess, true)[0]), s => s.Split(' ')[0]));
        }

        [Fact]
        public void RecordsLoadByIdAndAnIdThatIsNotThereLoadsNothing()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfProcess process = new wfProcess(db, idProcess);
            // A step's rules are found through ID0, which holds the step id.
            long idRule = Convert.ToInt64(Db.Rows(db, "SELECT IDSTEPRULE FROM STEPRULE WHERE ID0 = @ID", process.MapStep(120))[0]["IDSTEPRULE"]);
            wfStepRule rule = new wfStepRule(db, idRule);
            Assert.True(rule.IsLoaded);
            // A rule loaded untouched reports template 150, its template text, ManuallyEdited
            // false and ValidTo at wfConst.MaxDate.
            Assert.Equal("150 Attach the request False " + wfConst.MaxDate, rule.IdStepRuleTemplate + " " + rule.RuleDesc + " " + rule.ManuallyEdited + " " + rule.ValidTo);

            // Id 1 loads nothing in any of these record classes.
            AssertNotLoaded(new wfProcess(db, 1), new wfStep(db, 1), new wfStepRule(db, 1), new wfName(db, 1));
        }

        /// <summary>
        /// A failed load must leave IsLoaded false and ID at 0, for every record type passed.
        /// </summary>
        private static void AssertNotLoaded(params JamesBase.jmsObject[] missing)
        {
            foreach (JamesBase.jmsObject record in missing)
            {
                Assert.False(record.IsLoaded);
                Assert.Equal(0, record.ID);
            }
        }

        [Fact]
        public void SavingAChangedRecordUpdatesAndLogsItAndAnUnchangedOneWritesNothing()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfStep step = new wfStep(db, wfProcess.GetFirstStepId(db, idProcess));
            // Saving an unchanged record returns 0 and writes no update log.
            Assert.Equal(0, step.Save(7));
            Assert.Equal(0, Logs(step.ID, "STEP_UPDATED"));

            step.Code = "S/CHANGED";
            // Once a field changes, Save returns the record's id and writes exactly one
            // STEP_UPDATED row. The step's state stays as it was.
            Assert.Equal(step.ID, step.Save(7));
            Assert.Equal("S/CHANGED", new wfStep(db, step.ID).Code);
            Assert.Equal(1, Logs(step.ID, "STEP_UPDATED"));
            Assert.Equal("INPROCESS", new wfStep(db, step.ID).StateCode);

            long idRule = Convert.ToInt64(Db.Rows(db, "SELECT IDSTEPRULE FROM STEPRULE WHERE ID0 = @ID", step.ID)[0]["IDSTEPRULE"]);
            wfStepRule rule = new wfStepRule(db, idRule);
            rule.RuleDesc = "Attach the signed request";
            rule.ManuallyEdited = true;
            Assert.Equal(idRule, rule.Save(7));
            // Each value is read from a freshly loaded rule, so both fields are checked as stored.
            Assert.Equal("Attach the signed request True", new wfStepRule(db, idRule).RuleDesc + " " + new wfStepRule(db, idRule).ManuallyEdited);
            Assert.Equal(1, Logs(idRule, "STEPRULE_UPDATED"));

            wfProcess process = new wfProcess(db, idProcess);
            process.Name = "Žádost o notebook";
            Assert.Equal(idProcess, process.Save(7));
            Assert.Equal("Žádost o notebook", new wfProcess(db, idProcess).Name);
            // Save must end its transaction on return.
            Assert.False(db.IsTransactionOpen);
        }

        [Fact]
        public void ANewRecordWhoseSaveFailedIsInsertedByTheNextSave()
        {
            // A record built without an id is new, so its first successful Save inserts it.
            wfProcess process = new wfProcess(db);
            process.IdProcessTemplate = 100;
            process.IdAuthor = 7;
            process.instanceRules = new RuleDescription[0];
            process.StateCode = "NOSUCH";
            // An unknown state code makes Save return a negative value. The record stays new, so
            // the next Save inserts rather than updates.
            Assert.True(process.Save(7) < 0);
            process.StateCode = "INSERT";
            long idProcess = process.Save(7);
            Assert.True(new wfProcess(db, idProcess).IsLoaded);
            // Inserting a process also builds its three steps from template 100.
            Assert.Equal(3, wfUtils.GetSteps(db, idProcess, false)[0].Tables[0].Rows.Count);

            wfStepTemplate template = new wfStepTemplate(db);
            template.IdProcessTemplate = 999;
            template.Code = "SPARE";
            template.StateCode = "NOSUCH";
            Assert.True(template.Save(7) < 0);
            template.StateCode = "INSERT";
            // The same retry rule holds for a step template.
            Assert.True(new wfStepTemplate(db, template.Save(7)).IsLoaded);
        }

        [Fact]
        public void MapFindsThisProcesssInstancesOfTemplates()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfProcess process = new wfProcess(db, idProcess);
            // Map methods take a template id and return the id of this process's instance of it.
            long idSubmit = process.MapStep(120), idReview = process.MapStep(121);
            Assert.Equal(idSubmit, wfProcess.GetFirstStepId(db, idProcess));
            Assert.Equal(new wfStep(db, idSubmit).IdStepGroup, process.MapStepGroup(110));
            // MapStepSequence(before, after) finds the sequence row whose IDSTEPAFTER is the
            // REVIEW step.
            Assert.Equal(Db.Rows(db, "SELECT IDSTEPSEQUENCE FROM STEPSEQUENCE WHERE IDSTEPAFTER = @ID", idReview)[0]["IDSTEPSEQUENCE"],
                process.MapStepSequence(120, 121));
            // A template not in this process, or a sequence asked in reverse order, maps to
            // long.MinValue.
            Assert.Equal(long.MinValue, process.MapStepGroup(112));
            Assert.Equal(long.MinValue, process.MapStep(123));
            Assert.Equal(long.MinValue, process.MapStepSequence(121, 120));
        }

        [Fact]
        public void NamesAreSetPerLanguageAndRenamingReusesTheName()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfProcess english = new wfProcess(db, idProcess, "EN");
            // A language with no name set reads as an empty string.
            Assert.Equal("", english.Name);
            long idName = english.SetObjectName("Laptop request", 7);
            Assert.True(idName > 0);
            Assert.Equal("Laptop request", new wfProcess(db, idProcess, "EN").Name);
            // Setting the EN name leaves the CZ name of the same process unchanged.
            Assert.Equal("Schválení žádosti", wfObject.GetObjectName(db, idProcess, "CZ"));

            // Renaming in a language that already has a name updates that name row and returns its
            // id. It writes one NAME_UPDATED row.
            Assert.Equal(idName, english.SetObjectName("Notebook request", 7));
            Assert.Equal("Notebook request", wfObject.GetObjectName(db, idProcess, "EN"));
            wfName name = new wfName(db, idName);
            // DR.ID0 of the name row holds the process id it belongs to.
            Assert.Equal("Notebook request " + idProcess, name.Name + " " + name.DR.ID0);
            Assert.Equal(1, Logs(idName, "NAME_UPDATED"));

            wfName other = new wfName(db);
            other.Name = "Other";
            other.Save(7);
            long idObjectName = other.AssocNameToObject(idProcess, wfList.GetIdLanguage(db, "EN"), 7);
            // Associating the same name with the same object and language twice returns the first
            // link's id. Only one ASSOC_NAME row is logged.
            Assert.Equal(idObjectName, other.AssocNameToObject(idProcess, wfList.GetIdLanguage(db, "EN"), 7));
            Assert.Equal(1, Logs(other.ID, "ASSOC_NAME"));

            Assert.Equal("Review", wfUtils.GetStepTemplateName(db, "REVIEW", "EN"));
            Assert.Equal("Kontrola", wfUtils.GetStepTemplateName(db, "REVIEW", "CZ"));
            // An unknown language code throws a plain Exception when the name is set, not when the
            // process is loaded.
            Exception unknown = Assert.Throws<Exception>(() => new wfProcess(db, idProcess, "DE").SetObjectName("Antrag", 7));
            Assert.Equal("Unknown language code \"DE\"", unknown.Message);
        }

        [Fact]
        public void AnObjectHasOneCurrentState()
        {
            long idProcess = Db.StartProcess(db, 7);
            wfStep step = new wfStep(db, new wfProcess(db, idProcess).MapStep(121));
            long idState = step.SetObjectState("INSERT", 7);
            // SetObjectState returns the id of the OBJECT_STATE row valid now, and closes its
            // transaction.
            Assert.Equal(Db.Rows(db, "SELECT IDOBJECTSTATE FROM OBJECT_STATE WHERE ID0 = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO", step.ID)[0][0], idState);
            Assert.False(db.IsTransactionOpen);

            // A new state gets a new row, and only that row is valid at @NOW; the old one no
            // longer overlaps it.
            Assert.NotEqual(idState, step.SetObjectState("CLOSED", 7));
            DataRowCollection current = Db.Rows(db, "SELECT GetObjectStateCode(ID0, @NOW) CODE FROM OBJECT_STATE WHERE ID0 = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO", step.ID);
            Assert.Equal(1, current.Count);
            Assert.Equal("CLOSED", current[0]["CODE"]);

            // An unknown state code returns a negative value, fills LastError and leaves the
            // current state unchanged.
            Assert.True(step.SetObjectState("FINISHED", 7) < 0);
            Assert.Equal("Unknown object state code \"FINISHED\"", step.LastError.Message);
            Assert.Equal("CLOSED", new wfStep(db, step.ID).StateCode);
        }

        [Fact]
        public void SetLogWritesARowForARealObjectOnly()
        {
            long idProcess = Db.StartProcess(db, 7);
            long idLog = wfObject.SetLog(idProcess, "CHECKED", 7, db);
            // The longer overload also stores the note and place; each call adds its own row with
            // a higher id.
            long idNoted = wfObject.SetLog(idProcess, "CHECKED", 7, "by hand", 1, 3, db);
            Assert.True(idLog > 0 && idNoted > idLog);
            Assert.Equal("CHECKED 7 by hand 3", Row(Db.Rows(db, "SELECT * FROM JMS_LOG WHERE IDLOG = @ID", idNoted)[0], "OPERATION", "IDUSER", "NOTE", "IDPLACE"));
            Assert.Equal(2, Logs(idProcess, "CHECKED"));
            // For object id 0 no row is written and -1099 is returned.
            Assert.Equal(-1099, wfObject.SetLog(0, "CHECKED", 7, db));
            Assert.False(db.IsTransactionOpen);
        }

        [Fact]
        public void SequencesCountEachCodeFromOne()
        {
            // A fresh Guid makes the code new on every run, so its counter starts at 1.
            string code = "TEST/" + Guid.NewGuid();
            Assert.Equal(1, wfObject.GetSequenceNextVal(db, code));
            Assert.Equal(2, wfObject.GetSequenceNextVal(db, code));
            // Each code counts on its own, so the second code starts at 1 and the first goes on to
            // 3.
            Assert.Equal(1, wfObject.GetSequenceNextVal(db, code + "/OTHER"));
            Assert.Equal(3, wfObject.GetSequenceNextVal(db, code));
        }
    }
}
