namespace WindowsRepairAssistant.Ui;
