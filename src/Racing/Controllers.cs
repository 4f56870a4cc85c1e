namespace Controllers { }
