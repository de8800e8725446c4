// Does a COM client's part: creates SqliteCom2Dll.DBOperation2 and calls it through DBOperationInterface2.
// Usage: dotnet run --project example -- <database file> [password]
using System;
using System.IO;
using SqliteCom2Dll;

if (args.Length < 1)
{
    Console.WriteLine("usage: example <database file> [password]");
    return 1;
}
string file = args[0];
// A missing second argument leaves password null, which later also turns the encryption flag off.
string password = args.Length > 1 ? args[1] : null;
try
{
    if (!File.Exists(file))
    {
        // dbInitial accepts only a file that already exists, so an empty one is created first.
        File.WriteAllBytes(file, new byte[0]);
    }
    DBOperationInterface2 db = new DBOperation2();
    Console.WriteLine(db.sayHello("hello"));
    Console.WriteLine(db.dbInitial(file, password != null, password));
    // A null transaction id runs the statement outside any transaction.
    db.execute("create table if not exists note(id integer primary key, text text)", null);

    string uuid = db.beginTransaction();
    db.execute("insert into note(text) values ('written at " + DateTime.Now.ToString("s") + "')", uuid);
    db.commit(uuid);

    uuid = db.beginTransaction();
    db.execute("delete from note", uuid);
    // The rollback undoes the delete, so the query below still lists every row, including the one
    // just committed.
    db.rollback(uuid);

    Console.WriteLine(db.executeQuery("select * from note", null));
    return 0;
}
catch (Exception e)
{
    // Any failure is printed and ends the run with exit code 1.
    Console.WriteLine(e.Message);
    return 1;
}
