namespace lanberex.MailServers
{
    interface IPartFlusher
    {
        void Flush();
    }
}
