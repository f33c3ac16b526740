namespace Octopus.Platform.Web.WebRoutes
{
    /// <summary>
    /// The route templates of the server's web pages and API.
    /// </summary>
    public static class WebRoutes
    {
        public static class Web
        {
            public static class Deployments
            {
                public const string Show = "~/app#/deployments/{id}";
            }

            public static class Releases
            {
                public const string Show = "~/app#/releases/{id}";
            }

            public static class Projects
            {
                public const string Show = "~/app#/projects/{id}";
            }
        }
    }
}
