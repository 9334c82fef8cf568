// Stand-in for Unity's user-reporting sample script (UserReportingScript, a front end to the Unity Cloud
// user-reporting service): no service here, so a report is kept in memory and logged, never sent.
using System;
using UnityEngine;

public class UserReportingScript : MonoBehaviour
{
    /// <summary>A report being written: when it was started, and the summary and description typed into it.</summary>
    public class UserReport
    {
        public DateTime createdAt;
        public string summary = "";
        public string description = "";
    }

    /// <summary>The report being written, or null when none is.</summary>
    public UserReport CurrentUserReport { get; private set; }

    /// <summary>Starts a new report, replacing any unsent one.</summary>
    public void CreateUserReport()
    {
        CurrentUserReport = new UserReport { createdAt = DateTime.UtcNow };
        Debug.Log("[USER REPORT] Report created at " + CurrentUserReport.createdAt.ToString("u"));
    }

    /// <summary>Throws the current report away, if there is one.</summary>
    public void CancelUserReport()
    {
        if (CurrentUserReport != null)
        {
            Debug.Log("[USER REPORT] Report cancelled");
        }
        CurrentUserReport = null;
    }
}
