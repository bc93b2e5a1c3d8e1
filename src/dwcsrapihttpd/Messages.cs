namespace dwcsrapihttpd
{
    static class Messages
    {
        // The body that SendStatus sends with an error status
        public static string FormatErrorMessageBody(int statusCode, string statusDesc)
        {
            return "<html><head><title>" + statusCode + " " + statusDesc + "</title></head>"
                + "<body><h1>" + statusCode + " " + statusDesc + "</h1></body></html>";
        }
    }
}
