// Reads tables of the SQL Server stand-in back: dotnet fsi examples/select.fsx <table>...
#r "nuget: System.Data.SqlClient, 4.8.6"
open System.Data.SqlClient
let c = new SqlConnection("Data Source=127.0.0.1,14333;User ID=sa;Password=stand-in")
c.Open()
for t in fsi.CommandLineArgs.[1..] do
    let r = (new SqlCommand("select * from " + t, c)).ExecuteReader()
    printfn "%s" (String.concat "\t" [ for i in 0 .. r.FieldCount - 1 -> r.GetName i ])
    while r.Read() do printfn "%s" (String.concat "\t" [ for i in 0 .. r.FieldCount - 1 -> string r.[i] ])
    r.Close()
