namespace ObsalinWebsocketThings.Tokopedia
{
    /// <summary>
    /// A conversation to send to: Id is the chat's conversation id, Nama the buyer's name.
    /// </summary>
    public class IdNama
    {
        public IdNama(string id, string nama)
        {
            Id = id;
            Nama = nama;
        }

        public string Id { get; set; }
        public string Nama { get; set; }
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
    }

    /// <summary>
    /// One entry of a CRM message's Attachment JSON: the file's name on the CRM back end.
    /// </summary>
    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }
}
