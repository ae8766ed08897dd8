-- Sample data for local runs: two organisations on this machine's SQL Server stand-in.
INSERT INTO Tenant (id, Organization, Domain, ConnectionString, IsProvider) VALUES
    (1, N'Contoso', N'contoso.localhost', N'Data Source=127.0.0.1,14333;Initial Catalog=ContosoAssets;User ID=sa;Password=standin;Encrypt=False', 0),
    (2, N'Fabrikam', N'fabrikam.localhost', N'Data Source=127.0.0.1,14333;Initial Catalog=FabrikamAssets;User ID=sa;Password=standin;Encrypt=False', 1);
