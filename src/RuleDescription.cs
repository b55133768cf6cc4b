namespace cz.belletix.workflow.workflowbase
{
    /// <summary>
    /// A rule text for the step rules made from one step rule template.
    /// </summary>
    public class RuleDescription
    {
        public long IdStepRuleTemplate;
        public string ruleDesc;
    }
}
