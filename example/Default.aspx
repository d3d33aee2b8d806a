<%@ Page Language="C#" ContentType="text/plain" %>
<%@ Import Namespace="BradeNo.AspManifestHelpers" %>
<%
    // Activates ?manifest=NAME from the application folder (absent: webapp.manifest), then deactivates it.
    WebManifestHelper helper = new WebManifestHelper();
    bool activated = helper.ActivateWebManifest(Request.QueryString["manifest"]);
    Response.Write(string.Format("activated={0} dwError={1}\n", activated, helper.dwError));
    bool deactivated = helper.DeactivateWebManifest();
    Response.Write(string.Format("deactivated={0} dwError={1}\n", deactivated, helper.dwError));
%>
