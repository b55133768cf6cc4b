/*
 * Static helpers over the workflow database that read process state (active steps, step rules,
 * allowed actions, step lists and rule templates) and carry out write operations (create a
 * process, add or remove steps, add a manual rule, act on a step). Every query is limited to rows
 * whose VALIDFROM/VALIDTO window contains DateTime.Now, passed as @NOW. Rule rows are rendered
 * into small RULE XML fragments by GenerateRuleXml and then either grouped by step in a Hashtable
 * or wrapped in RuleDescription objects. Each write method opens a transaction only when none is
 * open, commits only that transaction, and on any exception calls wfObject.RollbackOwnTransaction
 * with the same flag and rethrows.
 */
using System;
using System.Collections;
using System.Data;
using System.Configuration;

using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
  public class wfUtils
  {
    /// <summary>
    /// Wraps the id in a one-element array, delegates to GetActiveSteps and returns its only
    /// element.
    /// </summary>
    public static long GetActiveStep(DBLib DB, long idProcess)
    {
      long[] idProcesses = new long[1] { idProcess };
      long[] idSteps = GetActiveSteps(DB, idProcesses);
      return idSteps[0];
    }

    /// <summary>
    /// Returns an array parallel to the input, with the result for idProcesses[i] at index i. Each
    /// id costs one wfProcess.GetActiveStepId call, and an empty input gives an empty array.
    /// </summary>
    public static long[] GetActiveSteps(DBLib DB, long[] idProcesses)
    {
      long[] steps = new long[idProcesses.Length];
      for (int i = 0; i < idProcesses.Length; i++)
      {
        steps[i] = wfProcess.GetActiveStepId(idProcesses[i], DB);
      }
      return steps;
    }

    /// <summary>
    /// Renders one STEPRULE row as a tab-indented RULE element, one child per line. Values are
    /// written as their ToString text, so a DBNull column becomes an empty element. The ID0 column
    /// is emitted under the tag IDSTEP.
    /// </summary>
    private static string GenerateRuleXml(DataRow rule)
    {
      string ruleDesc = "\t\t<RULE>\n";
      ruleDesc += String.Format("\t\t\t<IDSTEPRULE>{0}</IDSTEPRULE>\n", rule["IDSTEPRULE"]);
      ruleDesc += String.Format("\t\t\t<IDSTEPRULETEMPLATE>{0}</IDSTEPRULETEMPLATE>\n", rule["IDSTEPRULETEMPLATE"]);
      ruleDesc += String.Format("\t\t\t<IDSTEP>{0}</IDSTEP>\n", rule["ID0"]);
      ruleDesc += String.Format("\t\t\t<RULEDESC>{0}</RULEDESC>\n", rule["RULEDESC"]);
      ruleDesc += String.Format("\t\t\t<MANUALLYEDITED>{0}</MANUALLYEDITED>\n", rule["MANUALLYEDITED"]);
      ruleDesc += "\t\t</RULE>\n";

      return ruleDesc;
    }

    /// <summary>
    /// Groups rendered rules by their ID0 step id. For rows with ID0 5, 5, 7, key 5 holds the first
    /// fragment, a newline and the second fragment, and key 7 holds one fragment.
    /// </summary>
    private static Hashtable CreateRulesInfo(DataTable rules)
    {
      Hashtable rulesByStep = new Hashtable();

      foreach (DataRow rule in rules.Rows)
      {
        // Keys are always converted to Int64, because a boxed int and a boxed long with the same
        // value are not equal Hashtable keys, and mixing them would split a step into two entries.
        if (rulesByStep.ContainsKey(Convert.ToInt64(rule["ID0"])))
        {
          rulesByStep[Convert.ToInt64(rule["ID0"])] = Convert.ToString(rulesByStep[Convert.ToInt64(rule["ID0"])]) + "\n" + GenerateRuleXml(rule);
        }
        else
        {
          rulesByStep.Add(Convert.ToInt64(rule["ID0"]), GenerateRuleXml(rule));
        }
      }

      return rulesByStep;
    }

    /// <summary>
    /// Produces one RuleDescription per row in table order, with no grouping. Each carries the rule
    /// template id and the rendered XML, and a DBNull template id makes Convert.ToInt64 throw.
    /// </summary>
    private static ArrayList CreateRuleDescriptions(DataTable rules)
    {
      ArrayList ruleDescs = new ArrayList();
      RuleDescription ruleDesc;
      foreach (DataRow rule in rules.Rows)
      {
        ruleDesc = new RuleDescription();

        ruleDesc.IdStepRuleTemplate = Convert.ToInt64(rule["IDSTEPRULETEMPLATE"]);
        ruleDesc.ruleDesc = GenerateRuleXml(rule);

        ruleDescs.Add(ruleDesc);
      }
      return ruleDescs;
    }

    private static DataTable GetStepRulesTable(DBLib DB, long[] idSteps)
    {
      // Returns an empty, column-less table before building SQL, so the IN list below always has
      // at least one id.
      if (idSteps.Length == 0)
      {
        return new DataTable();
      }

      // For idSteps {3, 8} the loop builds "3,8," and the Substring cuts the trailing comma,
      // giving "3,8".
      string ids = string.Empty;
      for (int i = 0; i < idSteps.Length; i++)
      {
        ids += idSteps[i].ToString() + ",";
      }
      ids = ids.Substring(0, ids.Length - 1);

      string query = "SELECT IDSTEPRULE, IDSTEPRULETEMPLATE, ID0, RULEDESC, MANUALLYEDITED FROM STEPRULE " +
                     " WHERE ID0 IN ( " + ids + " ) AND @NOW BETWEEN VALIDFROM AND VALIDTO";

      ParameterCollection query_params = new ParameterCollection(DB);
      query_params.AddDateTime("NOW", DateTime.Now);

      DataTable rules = new DataTable();
      DB.FillDataTable(rules, query, query_params);

      return rules;
    }
    
    /// <summary>
    /// Loads the currently valid rules for the given steps and converts them to a typed array, one
    /// entry per rule row. The array is empty when idSteps is empty.
    /// </summary>
    public static RuleDescription[] GetStepRuleDescriptions(DBLib DB, long[] idSteps)
    {
      DataTable rules = GetStepRulesTable(DB, idSteps);

      ArrayList ruleDescs = CreateRuleDescriptions(rules);

      return (RuleDescription[])ruleDescs.ToArray(typeof(RuleDescription));
    }

    /// <summary>
    /// Runs two queries for the step's template. The first collects the distinct user groups
    /// allowed to act on it, and the second lists its action types with names in the requested
    /// language. Every returned wfActionInfo receives the same idUserGroups array object.
    /// </summary>
    public static wfActionInfo[] GetActions(DBLib DB, long idStep, string codeLanguage)
    {
      //Get allowed user groups for step
      string query = "SELECT DISTINCT AUGTA.IDUSERGROUP FROM STEP S JOIN ALLOWEDUSERGROUPTOACT AUGTA ON (S.IDSTEPTEMPLATE = AUGTA.IDSTEPTEMPLATE) " +
                     "WHERE S.IDSTEP = @IDSTEP AND @NOW BETWEEN AUGTA.VALIDFROM AND AUGTA.VALIDTO";

      ParameterCollection query_params = new ParameterCollection(DB);
      query_params.AddLong("IDSTEP", idStep);
      query_params.AddDateTime("NOW", DateTime.Now);

      DataTable allowedUserGroups = new DataTable();
      DB.FillDataTable(allowedUserGroups, query, query_params);

      // The array is sized from the row count, so cnt fills it exactly.
      long[] idUserGroups = new long[allowedUserGroups.Rows.Count];
      int cnt = 0;
      foreach (DataRow rule in allowedUserGroups.Rows)
      {
        idUserGroups[cnt] = Convert.ToInt64(rule["IDUSERGROUP"]);
        cnt++;
      }

      // GetObjectName is a database function taking the object id, a language code and the time.
      query = "SELECT L.CODE, GetObjectName(L.IDLIST, @CODELANG, @NOW) NAME "+
        "FROM STEP S " +
        " JOIN STEPACTIONTEMPLATE SAT ON (S.IDSTEPTEMPLATE = SAT.IDSTEPTEMPLATE) " +
        " JOIN LIST L ON ( SAT.IDACTTYPE = L.IDLIST ) " +
        "WHERE S.IDSTEP = @IDSTEP AND @NOW BETWEEN SAT.VALIDFROM AND SAT.VALIDTO";

      query_params = new ParameterCollection(DB);
      query_params.AddLong("IDSTEP", idStep);
      // Only the first two characters of codeLanguage are passed, so "cs-CZ" becomes "cs". A
      // string shorter than two characters makes Substring throw.
      query_params.AddString("CODELANG", codeLanguage.Substring(0,2));
      query_params.AddDateTime("NOW", DateTime.Now);

      DataTable actions = new DataTable();
      DB.FillDataTable(actions, query, query_params);

      wfActionInfo[] acts = new wfActionInfo[actions.Rows.Count];
      cnt = 0;
      foreach (DataRow act in actions.Rows)
      {
        wfActionInfo action = new wfActionInfo();

        action.ActionCode = act["CODE"].ToString();
        action.ActionName = act["NAME"].ToString();
        action.IdUserGroupsAllowed = idUserGroups;

        acts[cnt] = action;
        cnt++;
      }

      return acts;
    }

    public static DataSet[] GetSteps(DBLib DB, long IdProcess, bool includeCanceled)
    {
      long[] IdProcesses = new long[1] { IdProcess };
      
      return GetSteps(DB, IdProcesses, includeCanceled);
    }

    /// <summary>
    /// Loads each process through a new wfProcess and wraps its step table in its own DataSet, so
    /// the result has one single-table DataSet per input id, in input order.
    /// </summary>
    public static DataSet[] GetSteps(DBLib DB, long[] idProcesses, bool includeCanceled)
    {
      DataSet[] steps = new DataSet[idProcesses.Length];

      for (int i = 0; i < idProcesses.Length; i++)
      {
        wfProcess process = new wfProcess(DB, idProcesses[i]);

        DataTable processSteps = process.GetProcessSteps(includeCanceled);

        steps[i] = new DataSet();
        steps[i].Tables.Add(processSteps);
      }

      return steps;
    }

    /// <summary>
    /// Inserts a rule tied directly to a step rather than created from a rule template. Its code is
    /// a per-month sequence name followed by the next value of that sequence.
    /// </summary>
    public static void AddStepRule(DBLib DB, long idStep, string ruleDesc, long idUser)
    {
      DateTime now = DateTime.Now;
      // The month is padded to two characters with a space, so the sequence name differs for each
      // year and month.
      string seqName = "SR/" + now.Year.ToString() + "/" + now.Month.ToString().PadLeft(2, ' ') + "/";

      wfStepRule rule = new wfStepRule(DB);
      long seqVal = wfObject.GetSequenceNextVal(DB, seqName);
      rule.IdStepRuleTemplate = long.MinValue;
      rule.Id0 = idStep;
      // The sequence value is left-padded with spaces to six characters, so 42 becomes four spaces
      // followed by 42.
      rule.Code = seqName + seqVal.ToString().PadLeft(6, ' ');
      rule.RuleDesc = ruleDesc;
      rule.ValidFrom = now;
      // A window from now to wfConst.MaxDate makes the rule visible at once to the @NOW BETWEEN
      // filter in GetStepRulesTable.
      rule.ValidTo = wfConst.MaxDate;

      // A negative Save result means failure, and the object's recorded LastError is thrown.
      if (rule.Save(idUser) < 0)
      {
        throw rule.LastError;
      }
    }

    /// <summary>
    /// Walks forward from the active step's template along STEPTEMPLATESEQUENCE. It collects each
    /// following template that has no step in INSERT state in this process, then returns those
    /// STEPTEMPLATE rows ordered by their position in the walk. Names come in the configured
    /// default language.
    /// </summary>
    public static DataSet GetStepsToAdd(DBLib DB, long idProcess)
    {
      // These are templates of the process's steps currently in INSERT state, used below to drop
      // templates that are already pending.
      string query = "SELECT DISTINCT IDSTEPTEMPLATE FROM STEP WHERE IDPROCESS = @IDPROCESS AND GetObjectStateCode(IDSTEP, @NOW) = @STATECODE";

      ParameterCollection query_params = new ParameterCollection(DB);
      query_params.AddInt("IDPROCESS", idProcess);
      query_params.AddString("STATECODE", "INSERT");
      query_params.AddDateTime("NOW", DateTime.Now);
      DataTable insertedTemplates = new DataTable();
      DB.FillDataTable(insertedTemplates, query, query_params);            

      // toto obsahuje id krokov, ktore mozes pridat hned
      string ids = string.Empty;
      // toto su krky STEPTEMPLATE, ktore zrazu budu obsahovat aj tie, ktore pridas za tymito IDSTEPTEMPLATE
      // je to preto, aby bol aspon nejaky odkaz z okap na STEPTEMPLATE do STEPTEMPLATESEQUENCE a mohlo sa hladat dopredu
      string decodePairs = string.Empty;
      // na ten ucel je to aj rozsirene o DECODE v tomto datasete, ale pravidlami sa bude joinovat nakonec s insertedTemplates

      // no a kvoli tomu DECODE treba fungujuce poradie krokov
      long idStepTemplate = long.MinValue;
      long idActiveStep = wfProcess.GetActiveStepId(idProcess, DB);
      // With no active step the walk is skipped, ids stays empty and an empty DataSet is returned.
      if (idActiveStep != long.MinValue)
      {
        wfStep activeStep = new wfStep(DB, idActiveStep);
        idStepTemplate = activeStep.IdStepTemplate;
      }

      // poradie zabezpeci do "position" z SEQ2NUMEvs
      int position = 0;
      // long.MinValue marks that no template remains. It is set when there is no active step or
      // when a template has no successor, and either case ends the loop.
      while (idStepTemplate != long.MinValue)
      {
        query = "SELECT IDSTEPTEMPLATEAFTER FROM STEPTEMPLATESEQUENCE WHERE IDSTEPTEMPLATEBEFORE = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";

        query_params = new ParameterCollection(DB);
        query_params.AddInt("IDSTEP", idStepTemplate);
        query_params.AddDateTime("NOW", DateTime.Now);       

        DataTable nextTemplates = new DataTable();
        DB.FillDataTable(nextTemplates, query, query_params);

        // Only the first returned successor row is followed, so a template with several successors
        // contributes one path.
        if (nextTemplates.Rows.Count > 0)
        {
          idStepTemplate = Convert.ToInt64(nextTemplates.Rows[0]["IDSTEPTEMPLATEAFTER"]);
          // DataTable.Select filters the rows loaded earlier in memory, with no extra database
          // round trip.
          DataRow[] inserted = insertedTemplates.Select("IDSTEPTEMPLATE = " + idStepTemplate);
          if (inserted.Length == 0)
          {
            // If the walk meets templates 11, 12 and 13 and 12 is already inserted, ids becomes
            // "11, 13, " and decodePairs becomes "11, 0, 13, 1, ". The position only increases for
            // templates that are kept.
            ids += idStepTemplate + ", ";
            decodePairs += idStepTemplate + ", " + position + ", ";
            position++;
          }
        }
        else
        {
          idStepTemplate = long.MinValue;
        }
      }

      DataSet stepsToAdd = new DataSet();
      DataTable stepTemplates = new DataTable();
      stepsToAdd.Tables.Add(stepTemplates);

      if (ids.Length > 0)
      {
        // DECODE maps each template id to its walk position, and 99 serves as the default, so the
        // rows come back in walk order. TrimEnd strips the trailing ", " from the id list.
        query = "SELECT IDSTEPTEMPLATE, IDSTEPGROUPTEMPLATE, GetObjectName(IDSTEPTEMPLATE, @CODELANG, @NOW) " +
                     "FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE IN (" + ids.TrimEnd(',', ' ') + ") " +
                     "ORDER BY DECODE(IDSTEPTEMPLATE, " + decodePairs + "99)";

        query_params = new ParameterCollection(DB);
        // The name language comes from configuration, not from the caller.
        query_params.AddString("CODELANG", GetDefaultLanguage());
        query_params.AddDateTime("NOW", DateTime.Now);

        DB.FillDataTable(stepTemplates, query, query_params);
      }

      return stepsToAdd;
    }

    /// <summary>
    /// Adds steps for the given template codes in array order, passing the same rule descriptions
    /// to each. All additions share one transaction, so a failure on any code rolls back the ones
    /// before it when this method owns the transaction.
    /// </summary>
    public static void AddStep(DBLib DB, long idProcess, string[] CodeStepTemplate, RuleDescription[] ruleDescriptions,long idUser)
    {
      // The flag is read before BeginTransaction, so a transaction opened by the caller is neither
      // committed nor rolled back by this method itself but handed to RollbackOwnTransaction.
      bool wasTransactionStarted = DB.IsTransactionOpen;

      if (!wasTransactionStarted)
      {
        DB.BeginTransaction();
      }

      try
      {
        for (int i = 0; i < CodeStepTemplate.Length; i++)
        {
          wfProcess.AddStepToProcess(DB, idProcess, CodeStepTemplate[i], ruleDescriptions, idUser);
        }

        if (!wasTransactionStarted)
        {
          DB.CommitTransaction();
        }
      }
      catch
      {
        wfObject.RollbackOwnTransaction(DB, wasTransactionStarted);
        // A bare throw rethrows the original exception with its stack trace.
        throw;
      }
    }

    /// <summary>
    /// Removes steps for the given template codes in array order, inside one transaction. It uses
    /// the same open, commit and rollback handling as AddStep.
    /// </summary>
    public static void RemoveStep(DBLib DB, long idProcess, string[] CodeStepTemplate, long idUser)
    {
      bool wasTransactionStarted = DB.IsTransactionOpen;

      if (!wasTransactionStarted)
      {
        DB.BeginTransaction();
      }

      try
      {
        for (int i = 0; i < CodeStepTemplate.Length; i++)
        {
          wfProcess.RemoveStep(DB, idProcess, CodeStepTemplate[i], idUser);
        }

        if (!wasTransactionStarted)
        {
          DB.CommitTransaction();
        }
      }
      catch
      {
        wfObject.RollbackOwnTransaction(DB, wasTransactionStarted);
        throw;
      }
    }

    /// <summary>
    /// Resolves the process template by code and validity. It saves a new process in INSERT state
    /// with the caller as author and the given rule instances, and returns the new process id after
    /// commit. If no template matches, Rows[0] throws, and the catch rolls back.
    /// </summary>
    public static long CreateProcess(DBLib DB, string codeProcessTemplate, RuleDescription[] ruleInstances, long idUser)
    {
      bool wasTransactionStarted = DB.IsTransactionOpen;

      if (!wasTransactionStarted)
      {
        DB.BeginTransaction();
      }

      try
      {
        string query = "SELECT IDPROCESSTEMPLATE FROM PROCESSTEMPLATE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO";

        ParameterCollection query_params = new ParameterCollection(DB);
        query_params.AddString("CODE", codeProcessTemplate);
        query_params.AddDateTime("NOW", DateTime.Now);

        DataTable processTemplate = new DataTable();
        DB.FillDataTable(processTemplate, query, query_params);
      
        wfProcess process = new wfProcess(DB);
        process.IdProcessTemplate = Convert.ToInt64(processTemplate.Rows[0]["IDPROCESSTEMPLATE"]);
        process.instanceRules = ruleInstances;
        process.IdAuthor = idUser;
        process.StateCode = "INSERT";

        if (process.Save(idUser) < 0)
        {
          throw process.LastError;
        }

        if (!wasTransactionStarted)
        {
          DB.CommitTransaction();
        }

        return process.ID;
      }
      catch
      {
        wfObject.RollbackOwnTransaction(DB, wasTransactionStarted);
        throw;
      }
    }

    public static DataSet GetProcesTemplateRules(DBLib DB, string codeProcessTemplate)
    {
      string query = "SELECT IDSTEPRULETEMPLATE, ID0 IDSTEPTEMPLATE, RULEDESC FROM STEPRULETEMPLATE WHERE ID0 IN " +
                     "(SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE IDPROCESSTEMPLATE = " +
                     "(SELECT IDPROCESSTEMPLATE FROM PROCESSTEMPLATE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO)" +
                     " AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y') AND @NOW BETWEEN VALIDFROM AND VALIDTO";

      ParameterCollection query_params = new ParameterCollection(DB);
      query_params.AddString("CODE", codeProcessTemplate);
      query_params.AddDateTime("NOW", DateTime.Now);

      DataTable ruleTemplates = new DataTable();
      DB.FillDataTable(ruleTemplates, query, query_params);      

      DataSet data = new DataSet();

      data.Tables.Add(ruleTemplates);

      return data;

    }

    /// <summary>
    /// Like GetProcesTemplateRules, but for the step template with the given code, with no GENERATE
    /// filter.
    /// </summary>
    public static DataSet GetStepTemplateRules(DBLib DB, string codeStepTemplate)
    {
      string query = "SELECT IDSTEPRULETEMPLATE, ID0 IDSTEPTEMPLATE, RULEDESC FROM STEPRULETEMPLATE WHERE ID0 IN " +
                     "(SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO)" +
                     " AND @NOW BETWEEN VALIDFROM AND VALIDTO";

      ParameterCollection query_params = new ParameterCollection(DB);
      query_params.AddString("CODE", codeStepTemplate);
      query_params.AddDateTime("NOW", DateTime.Now);

      DataTable ruleTemplates = new DataTable();
      DB.FillDataTable(ruleTemplates, query, query_params);

      DataSet data = new DataSet();

      data.Tables.Add(ruleTemplates);

      return data;

    }

    /// <summary>
    /// Finds the process's step for the given template code whose state is INPROCESS, then runs the
    /// named action on it inside the usual owned transaction. With no such step, Rows[0] throws and
    /// the work rolls back, even for an unknown action code. An unknown action still commits and
    /// returns UNKNOWN_ACTION.
    /// </summary>
    public static StepActionResult ActStep(DBLib DB, long idProcess, string codeStepTemplate, string codeActType, Hashtable actionAttributes, 
      long idUser, bool ignoreRights, bool setOwner = true)
    {
      bool wasTransactionStarted = DB.IsTransactionOpen;

      if (!wasTransactionStarted)
      {
        DB.BeginTransaction();
      }

      try
      {
        string query = "SELECT S.IDSTEP FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) WHERE S.IDPROCESS = @IDPROCESS AND ST.CODE = @CODE AND GetObjectStateCode(S.IDSTEP, @NOW) = @STATECODE";     

        ParameterCollection query_params = new ParameterCollection(DB);
        query_params.AddLong("IDPROCESS", idProcess);
        query_params.AddString("CODE", codeStepTemplate);
        query_params.AddString("STATECODE", "INPROCESS");
        query_params.AddDateTime("NOW", DateTime.Now);

        DataTable step = new DataTable();
        DB.FillDataTable(step, query, query_params);
      
        StepActionResult res;

        wfStep ws = new wfStep(DB, Convert.ToInt64(step.Rows[0]["IDSTEP"]));

        switch (codeActType)
        {
          case "OPEN":
            // A missing Hashtable key reads as null, so a null owner list is passed through when
            // IdStepOwners is absent.
            res = ws.OpenStep(idUser, (long[])actionAttributes[wfActionAttributeType.IdStepOwners], ignoreRights);
            break;
          case "CLOSE":
            // CLOSE and BACK always make idUser the step owner before acting, while NEXT does so
            // only when setOwner is true.
            ws.SetStepOwner(idUser, idUser);
            res = ws.CloseStep(idUser, ignoreRights);
            break;
          case "NEXT":
            if (setOwner) ws.SetStepOwner(idUser, idUser);
            res = ws.MoveOnNextStep(idUser, (long[])actionAttributes[wfActionAttributeType.IdStepOwners], ignoreRights);
            break;          
          case "BACK":
            ws.SetStepOwner(idUser, idUser);
            res = ws.MoveBackOnSteps(idUser, (long[])actionAttributes[wfActionAttributeType.IdStepOwners],
              (string)actionAttributes[wfActionAttributeType.CodeStepTemplateReturnTo], ignoreRights,
              (RuleDescription[])actionAttributes[wfActionAttributeType.RuleDescriptions]);          
            break;
          default:
            res = StepActionResult.UNKNOWN_ACTION;
            break;
        }

        if (!wasTransactionStarted)
        {
          DB.CommitTransaction();
        }

        return res;
      }
      catch
      {
        wfObject.RollbackOwnTransaction(DB, wasTransactionStarted);
        throw;
      }
    }

    /// <summary>
    /// Searches linearly and returns the XML of the first description whose template id matches. It
    /// returns an empty string when none matches.
    /// </summary>
    public static string LocateRule(RuleDescription[] rules, long idStepTemplateRule)
    {
      foreach(RuleDescription rule in rules)
      {
        if(rule.IdStepRuleTemplate == idStepTemplateRule)
        {
          return rule.ruleDesc;
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// Reads DEFAULT_LANGUAGE from appSettings and falls back to "CZ" when the key is missing or
    /// empty.
    /// </summary>
    private static string GetDefaultLanguage()
    {
      string lang = ConfigurationManager.AppSettings["DEFAULT_LANGUAGE"];
      if (lang == string.Empty || lang == null)
      {
        return "CZ";
      }
      return lang;
    }

    /// <summary>
    /// Returns the localized name through DB.GetResult. Unlike the other template lookups, it does
    /// not filter STEPTEMPLATE by its validity window, and codeLang must have at least two
    /// characters.
    /// </summary>
    public static string GetStepTemplateName(DBLib DB, string stepTemplateCode, string codeLang)
    {
      string query = "SELECT GetObjectName(IDSTEPTEMPLATE, @CL, @NOW) FROM STEPTEMPLATE WHERE CODE = @CODE";

      ParameterCollection query_params = new ParameterCollection(DB);
      query_params.AddString("CODE", stepTemplateCode);
      query_params.AddString("CL", codeLang.Substring(0, 2));
      query_params.AddDateTime("NOW", DateTime.Now);

      return DB.GetResult(query, query_params);
    }
  }

  /// <summary>
  /// Enum of return codes for step action
  /// </summary>
  public enum StepActionResult
  {
    /// <summary>
    /// Action was successfully
    /// </summary>
    ACTION_OK,

    /// <summary>
    /// Invalid state code, only step state code invalid.
    /// </summary>    
    INVALID_STEP_STATE,

    /// <summary>
    /// Steps are not owned by the current user
    /// </summary>
    USER_NOT_STEP_OWNER,

    /// <summary>
    /// Unable to find next step for given process and current step
    /// </summary>
    UNABLE_FIND_NEXT_STEP,

    /// <summary>
    /// Unknown step action
    /// </summary>
    UNKNOWN_ACTION,

    /// <summary>
    /// Error thrown when operation on step was not valid
    /// </summary>
    UNSPECIFIED_ERROR
  }
}
