namespace RennovelSetup { static class Program { static void Main() { } } }
