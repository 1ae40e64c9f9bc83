using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// A person as the clocks store them: id, card, names, rights and fingerprint templates.
    /// </summary>
    public class EmployeeRecord
    {
        public long EmployeeId { get; set; }
        public string CardId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int SectionId { get; set; }
        public bool GetIoImage { get; set; }
        public bool Manager { get; set; }
        public string ManagerPassword { get; set; }
        public bool IsIoAllowed { get; set; }
        public bool IsRelayAllowed { get; set; }
        public byte[] PersonalImage { get; set; }
        public List<FingerTemplate> Templates { get; set; } = new List<FingerTemplate>();
    }
}
