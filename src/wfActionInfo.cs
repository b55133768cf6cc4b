namespace cz.belletix.workflow.workflowbase
{
    /// <summary>
    /// Class used to obtain list of allowed actions. Contains code, name of action and allowed user group for each action.
    /// </summary>
    public class wfActionInfo
    {
        #region "Fields"

        /// <summary>
        /// A plain data holder filled elsewhere; a null IdUserGroupsAllowed is not guarded against
        /// here.
        /// </summary>
        public string ActionCode;
        public string ActionName;
        public long[] IdUserGroupsAllowed;

        #endregion
    }

    /// <summary>
    /// Class represent basic global action attributes
    /// </summary>
    public class wfActionAttributeType
    {
        #region Constructors

        public wfActionAttributeType()
        {
        }

        #endregion

        /// <summary>
        /// id of step owners which has to be replaced (that action attribute has to be returned) in case of un return action deleation action step template
        /// </summary>
        public static string IdStepOwners = "IDNEXTSTEPOWNERS";

        /// <summary>
        /// code of step template for the step came back to 
        /// </summary>
        public static string CodeStepTemplateReturnTo = "CODESTEPTEMPLATERETURNTO";

        /// <summary>
        /// rule descriptions sent to beginner (different from description of import step action)
        /// </summary>
        public static string RuleDescriptions = "RULEDESCIRPTIONS";
    }
}
