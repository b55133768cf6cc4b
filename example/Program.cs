// Creates a process from a template, opens its first step with the user as owner, moves it on with
// NEXT and prints the process's steps: dotnet run --project example -- APPROVAL 7
using System;
using System.Collections;
using System.Data;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: example <process template code> <user id>");
    return 1;
}
string codeProcessTemplate = args[0];
long idUser = long.Parse(args[1]);
DBLib db = new DBLib(Environment.GetEnvironmentVariable("WF_DB")
    ?? "Server=127.0.0.1;Port=3407;Database=wf;User ID=wf;Password=wf");

long idProcess = wfUtils.CreateProcess(db, codeProcessTemplate, new RuleDescription[0], idUser);
wfStep first = new wfStep(db, wfProcess.GetFirstStepId(db, idProcess));
first.OpenStep(idUser, new long[] { idUser }, true);

Hashtable attributes = new Hashtable();
attributes[wfActionAttributeType.IdStepOwners] = new long[] { idUser };
StepActionResult result = wfUtils.ActStep(db, idProcess, first.getCodeStepTemplate(), "NEXT", attributes, idUser, false);
Console.WriteLine("process {0}: NEXT {1}", new wfProcess(db, idProcess).Code, result);

foreach (DataRow step in wfUtils.GetSteps(db, idProcess, false)[0].Tables[0].Rows)
{
    long owner = Convert.ToInt64(step["IDOWNER"]);
    Console.WriteLine("{0}  {1,-12} {2,-10} owner {3}", step["CODE"], step["STEPNAME"], step["STATECODE"],
        owner == long.MinValue ? "-" : owner.ToString());
}
return 0;
