namespace torneTec.TargetLink.StylesheetTransformer
{
    /// <summary>
    /// A problem met while transforming one file: Parameters are the file name, then the problem.
    /// </summary>
    public class XSL_TRANSFORMATION_PROBLEM : IMessage
    {
        private readonly string[] m_parameters;

        public XSL_TRANSFORMATION_PROBLEM(string fileName, string problem)
        {
            m_parameters = new string[] { fileName, problem };
        }

        public string[] Parameters
        {
            get { return m_parameters; }
        }
    }
}
