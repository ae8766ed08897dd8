-- Sample data for local runs: Fabrikam has agent updates turned off.
INSERT INTO tProperty (sProperty, sPropertyValue, bPropertyValue) VALUES
    (N'RestApi.Url', N'https://api.fabrikam.example/', NULL),
    (N'AMAgent.AutoUpdate', NULL, 0);
